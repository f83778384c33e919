/*
 * Copies a mail store's folder tree from a source folder into a destination folder through the
 * Redemption object model, recursing one level at a time. For each subfolder it either moves items
 * in, skipping ones the destination already holds, or copies the whole folder into an archive
 * tree. Date thresholds and a byte budget decide which items go to the destination and which go to
 * the archive. Counters in the shared statistics object, the shared trace builder and progress
 * callbacks record what happened. Each recursive call reports progress within its parent's slice
 * of the completion range.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MigrationEngine.Domain;
using Redemption;
using BravoTro.MigrationAssistant.Helpers.Logging;
using Resources = BravoTro.MigrationAssistant.Common.Properties.Resources;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {

        /// <summary>
        /// Moves the subfolders of sourceTopFolder into destTopFolder, and into archiveTopFolder
        /// where an archive is given. Works in two passes: first it filters by scope, then it
        /// processes each in-scope folder and calls itself for nested folders with level + 1.
        /// remainingBytesOfMailToMigrateInFolder is a shared byte budget passed by ref, so items
        /// taken here reduce what the caller sees. When it equals the noLimitToMailBytes field, no
        /// size limit applies. Out-of-space errors are rethrown so the whole run stops; other
        /// errors are logged, counted, and the loop moves on.
        /// </summary>
        public void MigrateFolders(global::Domain.Model.Configuration configuration, Redemption.RDOFolder sourceTopFolder, Redemption.RDOFolder destTopFolder, Redemption.RDOFolder archiveTopFolder, double completionRangeStart, double completionRangeEnd, int taskNumber, string verbForUIProgress, string verbForLog, ClientMigrationStatistics statistics, ref System.Text.StringBuilder sbCumulativeTrace, System.DateTime? historicMailDateThreshold, System.DateTime? historicAppointmentDateThreshold, ref double remainingBytesOfMailToMigrateInFolder, int level = 0)
        {

            // Only the source's direct children are walked here; deeper levels are reached through
            // the recursive calls further down.
            Redemption.RDOFolders subFolders = sourceTopFolder.Folders;
            // Get all child folders
            Redemption.RDOFolder2 destFolder2 = (Redemption.RDOFolder2)destTopFolder;
            // Existing destination folders are gathered once, before the loop, and reused for
            // every name lookup below.
            Redemption.RDOFolders cumulativeSubFolders = destFolder2.GetAllChildFolders();

            // Move all the sub folders.
            int currentFolderCount = 0; // how many folders are at the moment in our hash table of the current destination folder
            // This is the count of all source subfolders, in scope or not, so out-of-scope folders
            // still take up a share of the progress range.
            int subFolderCount = subFolders.Count; // How many total folders we need to copy
            // Splits the caller's progress range evenly across the subfolders. For example, start
            // 10, end 30 and 4 subfolders gives 5 per folder, so the third folder processed
            // reports progress at 10 + 2 * 5 = 20. Max(..., 1) avoids dividing by zero when there
            // are no subfolders.
            double rangePerFolder = (completionRangeEnd - completionRangeStart) / System.Math.Max(subFolderCount, 1);
            // Filled by the first pass; the second pass works only on this list.
            List<Redemption.RDOFolder> foldersInScopeForMigration = new List<Redemption.RDOFolder>();
            // First pass: checks each subfolder against the configured scopes and records
            // out-of-scope names in the trace, so the second pass sees only folders that will be
            // handled.
            foreach (Redemption.RDOFolder subFolder in subFolders)
            {
                // Set by FolderInAllowedScope and used only for logging in this pass.
                string subFolderTypeStr;
                string subFolderName = subFolder.Name;
                // FolderInAllowedScope also gives back the folder's type label. The label strings
                // seen below ("Mail", "Calendar", "Tasks" and so on) drive every later type
                // decision.
                if (FolderInAllowedScope(configuration, subFolder, out subFolderTypeStr))
                {
                    ClientAppLogging.Log("Folder " + subFolderName + " type: " + subFolderTypeStr + "  is included in the specified scopes.", System.Diagnostics.TraceEventType.Verbose, 0);
                    foldersInScopeForMigration.Add(subFolder);
                }
                else
                {
                    ClientAppLogging.Log("Folder " + subFolderName + " type: " + subFolderTypeStr + " is not included in the specified scopes - not migrating.", System.Diagnostics.TraceEventType.Verbose, 0);
                    sbCumulativeTrace.AppendLine(string.Format("{0}: Not in scope", subFolderName));
                }
            }
            // Only the top level is reordered by SortFolderMigrationOrder; nested folders keep the
            // store's enumeration order.
            if (level == 0)
            {
                foldersInScopeForMigration = SortFolderMigrationOrder(configuration, foldersInScopeForMigration);
            }
            // Second pass: each in-scope folder is migrated, archived as a whole, or skipped after
            // a fresh scope check.
            foreach (Redemption.RDOFolder subFolder in foldersInScopeForMigration)
            {
                string subFolderTypeStr;
                // Set on any failure for this folder. It stops the folder success count at the end
                // of the try block.
                bool hadError = false;
                // Make sure the folder name does not have " (This computer Only)" appended to it.
                string subFolderName = subFolder.Name;
                // The match is case-sensitive, and Replace removes every occurrence of the suffix.
                // The trimmed name is used for destination lookups and creation, while
                // subFolder.Name keeps the original for logging.
                if (subFolderName.EndsWith(" (This computer only)"))
                {
                    subFolderName = subFolderName.Replace(" (This computer only)", "");
                    ClientAppLogging.Log(string.Format("Dropping '(This computer only)' from folder name in source {0} to destination {1}", subFolder.Name, subFolderName), System.Diagnostics.TraceEventType.Information, 0);
                }
                // Determine if we should copy the sub folder. The answer is yes if the folder is in a list
                // of folder classes that we've specified in the app config file
                if (!FolderInAllowedScope(configuration, subFolder, out subFolderTypeStr))
                {
                    ClientAppLogging.Log(string.Format("Skipping sourceFolder {0} type: {1} which is not in scope of migration", subFolder.Name, subFolderTypeStr), System.Diagnostics.TraceEventType.Information, 0);
                }
                // Migrate the folder unless a size limit applies and it is a mail folder that goes to the archive; top level inbox and sent items always migrate
                else if (!(archiveTopFolder != null
                          && remainingBytesOfMailToMigrateInFolder != noLimitToMailBytes
                          && subFolderTypeStr != "Calendar"
                          && subFolderTypeStr != "Tasks"
                          && subFolderTypeStr != "Notes"
                          && subFolderTypeStr != "Contacts"
                          && subFolderTypeStr != "Journal Items")
                          || (level == 0
                                && (subFolderName.Equals("inbox", System.StringComparison.InvariantCultureIgnoreCase)
                                    || subFolderName.Equals(Resources.FolderName_Inbox, System.StringComparison.InvariantCultureIgnoreCase)
                                    || subFolderName.Equals("sent items", System.StringComparison.InvariantCultureIgnoreCase)
                                    || subFolderName.Equals(Resources.FolderName_SentItems, System.StringComparison.InvariantCultureIgnoreCase)
                                    || subFolderTypeStr == "Sent Items")))
                {
                    // Progress always reports the start of this folder's slice:
                    // completionRangeStart plus the folders processed so far times rangePerFolder.
                    UpdateProgress(
                                string.Format(Resources.UpdateProgress_0_1, verbForUIProgress, subFolder.Name)
                                , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);

                    // Get or create the destination folder
                    Redemption.RDOFolder destinationSubFolder = FindFolder(cumulativeSubFolders, subFolderName);
                    // Holds the count of items copied into this folder. It is overwritten by the
                    // whole-tree copy and by the sync branch.
                    int numberMigratedToThisFolder = 0;

                    // Wraps all work for this folder. The catch records the failure and rethrows
                    // only the out-of-space error codes, so other errors leave the remaining
                    // folders to proceed.
                    try
                    {
                        // No destination folder of this name exists yet, so the code either
                        // creates one or copies the source folder over whole.
                        if (destinationSubFolder == null)
                        {
                            // Copy only the source folders that are in the set of known standard folders
                            List<string> listOfStandardEnglishFolderNames = new List<string> {
                                "INBOX", "SENT ITEMS", "DELETED ITEMS", "OUTBOX", "RSS FEEDS", "SEARCH FOLDERS", "DRAFTS", "JUNK E-MAIL", "CONTACTS", "SUGGESTED CONTACTS", "CALENDAR", "NOTES", "TASKS"
                            };

                            // The localized resource names are added in their own try. If reading
                            // them fails, only the English list is used and the failure is logged.
                            try
                            {
                                // Localized names for the "standard" folders
                                List<string> listOfStandardCultureSpecificFolderNames = new List<string> {
                                    Resources.FolderName_Calendar.ToUpperInvariant(),
                                    Resources.FolderName_Contacts.ToUpperInvariant(),
                                    Resources.FolderName_DeletedItems.ToUpperInvariant(),
                                    Resources.FolderName_Drafts.ToUpperInvariant(),
                                    Resources.FolderName_Inbox.ToUpperInvariant(),
                                    Resources.FolderName_Journal.ToUpperInvariant(),
                                    Resources.FolderName_JunkEmail.ToUpperInvariant(),
                                    Resources.FolderName_Notes.ToUpperInvariant(),
                                    Resources.FolderName_Outbox.ToUpperInvariant(),
                                    Resources.FolderName_RSSFeeds.ToUpperInvariant(),
                                    Resources.FolderName_SearchFolders.ToUpperInvariant(),
                                    Resources.FolderName_SentItems.ToUpperInvariant(),
                                    Resources.FolderName_SuggestedContacts.ToUpperInvariant(),
                                    Resources.FolderName_Tasks.ToUpperInvariant()
                                };
                                // Both lists hold upper-case names, to match the ToUpperInvariant
                                // comparison below.
                                listOfStandardEnglishFolderNames.AddRange(listOfStandardCultureSpecificFolderNames);
                            }
                            catch (Exception ex)
                            {
                                // The log includes the current UI culture name, so failures can be
                                // traced to a specific localized resource set.
                                ClientAppLogging.Log(string.Format("Exception attempting to add culture specific folder names for '{0}' to the list of standard names", System.Globalization.CultureInfo.CurrentCulture.Name), ex, System.Diagnostics.TraceEventType.Error, 7575757);
                            }

                            // At level 0, a folder with a standard name in English or the current
                            // culture is not created; it falls through to the whole-folder copy
                            // below. Any deeper folder, and any non-standard top-level folder, is
                            // created and then filled item by item. For example, a top-level
                            // "Inbox" goes to CopyTo, but an "Inbox" found at level 1 is created.
                            bool shouldCreateFolderAtDestination = level > 0 || !listOfStandardEnglishFolderNames.Contains(subFolderName.ToUpperInvariant());

                            // Create the new folder of there is an indication that it does not exist
                            if (shouldCreateFolderAtDestination)
                            {
                                // Takes the source folder's default-folder kind, which is passed
                                // as the folder type when creating levels 0 and 1.
                                Redemption.rdoDefaultFolders defaultFolderTypeForFolder = SafeGetDefaultFolderEnum(subFolder);
                                try
                                {
                                    UpdateProgress(
                                                string.Format(Resources.UpdateProgress_Creating_folder_0_in_1, subFolderName, sourceTopFolder.Name)
                                                , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                    // Level 0 and level 1 folders are created with an explicit
                                    // type; deeper ones are created with Type.Missing.
                                    if (level <= 1)
                                    {
                                        // the first two levels need to have the folder type when they are creaetd so that inboxes, sent items, calendar, tasks, etc. are recognized
                                        destinationSubFolder = destTopFolder.Folders.Add(subFolderName, defaultFolderTypeForFolder);
                                    }
                                    else
                                    {
                                        // subfolders by default take the same type as their parent folder.
                                        destinationSubFolder = destTopFolder.Folders.Add(subFolderName, Type.Missing);
                                    }
                                    // A null result without an exception counts as a failed
                                    // folder. The folder is then skipped, since there is nothing
                                    // to copy into.
                                    if (destinationSubFolder == null)
                                    {
                                        string msg = string.Format("New Folder: '{0}' was not created with folderType '{1}'at level '{2}' for unknown reason.", subFolderName, defaultFolderTypeForFolder.ToString(), level);
                                        ClientAppLogging.Log(msg, System.Diagnostics.TraceEventType.Error, 2000410);
                                        statistics.MR.NEW_NumFoldersFail++;
                                        statistics.RecordError(subFolderName, msg);
                                        hadError = true;
                                        // continue jumps straight to the next source folder, so
                                        // the folder counter and post-folder update at the end of
                                        // the loop body do not run for this one.
                                        continue;
                                    }
                                    else
                                    {
                                        ClientAppLogging.Log(string.Format("New Folder: {0} was created with type '{1}'. Proceed to copy items.", subFolderName, defaultFolderTypeForFolder.ToString()), TraceEventType.Verbose, 0);
                                        sbCumulativeTrace.AppendLine(string.Format("{0} created", subFolderName));
                                        statistics.MR.NEW_NumFoldersSuccess++;
                                        statistics.NumberOfFoldersCreated++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A creation exception is not final: the code logs it, records
                                    // it, and then retries once with a different name.
                                    string exmsg = string.Format("Exception: New Folder: '{0}' could not be created with folderType '{1}' at level {2}. {3}", subFolderName, defaultFolderTypeForFolder.ToString(), level, ex.Message);
                                    ClientAppLogging.Log(exmsg, ex, System.Diagnostics.TraceEventType.Error, 2000411);
                                    statistics.RecordError(subFolderName, exmsg);

                                    // The retry appends " (recovered)" to the name. A source
                                    // folder "Projects" that fails to create becomes "Projects
                                    // (recovered)", and its items are then copied there.
                                    string alternateFolderName = subFolderName + " (recovered)";
                                    try
                                    {
                                        // Uses the same level rule as the first attempt, so the
                                        // recovered folder gets the same type handling.
                                        if (level <= 1)
                                        {
                                            // the first two levels need to have the folder type when they are creaetd so that inboxes, sent items, calendar, tasks, etc. are recognized
                                            destinationSubFolder = destTopFolder.Folders.Add(alternateFolderName, defaultFolderTypeForFolder);
                                        }
                                        else
                                        {
                                            // subfolders by default take the same type as their parent folder.
                                            destinationSubFolder = destTopFolder.Folders.Add(alternateFolderName, Type.Missing);
                                        }
                                        // Here the retry also produced no folder; the folder
                                        // counts as failed and is skipped.
                                        if (destinationSubFolder == null)
                                        {
                                            ClientAppLogging.Log(string.Format("Alternate Folder: '{0}' was not created with folderType '{1}'", alternateFolderName, defaultFolderTypeForFolder.ToString()), System.Diagnostics.TraceEventType.Error, 2000410);
                                            statistics.MR.NEW_NumFoldersFail++;
                                            hadError = true;
                                            continue;
                                        }
                                        else
                                        {
                                            string msg = string.Format("Alternate Folder: {0} was created with type '{1}' in place of '{2}'. Proceed to copy items.", alternateFolderName, defaultFolderTypeForFolder.ToString(), subFolderName);
                                            ClientAppLogging.Log(msg, TraceEventType.Verbose, 0);
                                            sbCumulativeTrace.AppendLine(string.Format("{0} created in place of {1}", alternateFolderName, subFolderName));
                                            statistics.MR.NEW_NumFoldersSuccess++;
                                            statistics.NumberOfFoldersCreated++;

                                            // Record both the failed creation and the alternative
                                            statistics.RecordError(subFolderName, exmsg);
                                        }
                                    }
                                    catch (Exception exalt)
                                    {
                                        // When both attempts throw, exmsg is replaced with the
                                        // retry's message, and the folder counts as failed and is
                                        // skipped.
                                        exmsg = string.Format("Exception: Alternate Folder: {0} could not be created with folderType '{1}' at level {2}.", alternateFolderName, defaultFolderTypeForFolder.ToString(), level);
                                        ClientAppLogging.Log(exmsg, exalt, System.Diagnostics.TraceEventType.Error, 2000411);
                                        statistics.MR.NEW_NumFoldersFail++;
                                        hadError = true;
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                // We are not tapping into the destination folders we already know about, so just copy the source folders directly over.
                                int itemCount = 0;
                                // CountFolderItems gives a total through its return value and
                                // another through itemCount. The return value is the figure used
                                // below as the number of items migrated.
                                int folderCountInSubTree = CountFolderItems(statistics, subFolder, subFolderTypeStr, ref itemCount);
                                // Logs the source subtree's total from CountFolderItems before the
                                // copy starts.
                                ClientAppLogging.Log(string.Format("Creating {0} in {1} and copying the contents of {2} items.", subFolderName, destTopFolder.Name, folderCountInSubTree), System.Diagnostics.TraceEventType.Verbose, 0);
                                UpdateProgress(
                                            string.Format(Resources.UpdateProgress_0_whole_folder_1_from_2_3_items, verbForUIProgress, subFolderName, sourceTopFolder.Name, folderCountInSubTree)
                                            , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                subFolder.CopyTo(destTopFolder); // copies the source folder, all of its subfolders and their items completely.
                                // Records the CountFolderItems return value as the items moved for
                                // this folder, since CopyTo itself returns no count here.
                                numberMigratedToThisFolder = (int)folderCountInSubTree;
                                statistics.MR.NEW_NumFoldersSuccess += itemCount;
                                statistics.NumberOfFoldersCreated += itemCount;
                                // Counts one whole-tree copy, apart from the per-folder and
                                // per-item totals above.
                                statistics.NumberOfFolderTreesCopied++;
                                statistics.MR.NEW_NumItemsSuccess += numberMigratedToThisFolder;
                                UpdateProgress(
                                            string.Format(Resources.UpdateProgress_0_1_items_from_2, verbForUIProgress, (int)numberMigratedToThisFolder, subFolderName)
                                            , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                sbCumulativeTrace.AppendLine(string.Format("{0} and subfolders copied: {1}", subFolderName, numberMigratedToThisFolder));
                                // The whole subtree is already copied, so the item sync, archiving
                                // and recursion below are skipped for this folder. As with the
                                // failures above, the end-of-loop counter is skipped too.
                                continue;
                            }
                        }

                        // Reached when the folder already existed or was just created. The null
                        // case is kept as a guard and counts as a failure.
                        if (destinationSubFolder == null)
                        {
                            sbCumulativeTrace.AppendLine(string.Format("{0} does not exist and could not be created", subFolderName, numberMigratedToThisFolder));
                            ClientAppLogging.Log(string.Format("Can't copy into null folder '{0}'", subFolderName), System.Diagnostics.TraceEventType.Error, 7575757);
                            statistics.MR.NEW_NumFoldersFail++;
                            hadError = true;
                        }
                        else
                        {
                            // Make sure the folder exists, then copy all the mail items.
                            ClientAppLogging.Log(string.Format("Finding items to sync in {0}", subFolder.Name), TraceEventType.Verbose, 0);
                            // Shows the indexing step while the item tables are set up and read
                            // below.
                            UpdateProgress(Resources.UpdateProgress_Indexing_ + subFolder.Name
                                , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                            // Set only when a date filter applies. When it stays null, every
                            // source item is considered.
                            Redemption.RDOItems restrictedSourceItems = null;
                            // Despite its name, this is filled from the source folder. It holds
                            // the items outside the date window, which are archived later when an
                            // archive exists.
                            Redemption.RDOItems restrictedDestinationItems = null;

                            // Set data columns based on the subfolder type so we can make decisions on what to copy and archive.
                            switch (subFolderTypeStr)
                            {
                                // Mail folders are filtered on ReceivedTime: newer items are
                                // candidates for migration, and older ones become archive
                                // candidates.
                                case "Mail":
                                    {
                                        // Sets the columns read by the source and destination item
                                        // tables for this folder type; each case below sets its
                                        // own list.
                                        subFolder.Items.MAPITable.Columns = "To, Body, ReceivedTime";
                                        destinationSubFolder.Items.MAPITable.Columns = "To, Body, EntryID, ReceivedTime";

                                        // With no mail threshold, the code skips filtering and
                                        // only sorts both tables by ReceivedTime.
                                        if (historicMailDateThreshold != null)
                                        {
                                            System.DateTime criticalDate = (System.DateTime)historicMailDateThreshold;
                                            // The format quotes the hyphens so they stay literal
                                            // whatever the culture's date separator is. The time
                                            // of day is dropped, leaving only year, month and day.
                                            string restriction = string.Format("[ReceivedTime] > '{0:yyyy'-'MM'-'dd}'", criticalDate);
                                            restrictedSourceItems = subFolder.Items.Restrict(restriction);
                                            // Only the filtered source set is sorted; the
                                            // destination table is not sorted on this path.
                                            restrictedSourceItems.Sort("ReceivedTime");
                                            // Out-of-window items are collected only when there is
                                            // an archive to send them to; otherwise they are left
                                            // alone.
                                            if (archiveTopFolder != null)
                                            {
                                                string restrictionOutOfRange = string.Format("[ReceivedTime] <= '{0:yyyy'-'MM'-'dd}'", criticalDate);
                                                restrictedDestinationItems = subFolder.Items.Restrict(restrictionOutOfRange);
                                            }
                                        }
                                        else
                                        {
                                            // The sort is set on the MAPI table of each folder's
                                            // item collection.
                                            subFolder.Items.MAPITable.Sort("ReceivedTime");
                                            destinationSubFolder.Items.MAPITable.Sort("ReceivedTime");
                                        }
                                    }
                                    break;
                                // Appointments are filtered on End. Recurring ones always migrate,
                                // since a recurring series can have later occurrences.
                                case "Calendar":
                                    {
                                        subFolder.Items.MAPITable.Columns = "To, Body, EntryID, Start, End, IsRecurring, Subject";
                                        destinationSubFolder.Items.MAPITable.Columns = "To, Body, Start, End, IsRecurring, Subject";

                                        if (historicAppointmentDateThreshold != null)
                                        {
                                            System.DateTime criticalDate = (System.DateTime)historicAppointmentDateThreshold;
                                            // Keeps appointments ending after the threshold date
                                            // plus every recurring one; the archive set below is
                                            // the complement.
                                            string restriction = string.Format("[End] > '{0:yyyy'-'MM'-'dd}' OR [IsRecurring] = 'True'", criticalDate);
                                            restrictedSourceItems = subFolder.Items.Restrict(restriction);
                                            restrictedSourceItems.Sort("Start");
                                            if (archiveTopFolder != null)
                                            {
                                                // Only non-recurring appointments that ended on or
                                                // before the threshold date are archive candidates.
                                                string restrictOutOfRange = string.Format("[End] <= '{0:yyyy'-'MM'-'dd}' AND [IsRecurring] = 'False'", criticalDate);
                                                restrictedDestinationItems = subFolder.Items.Restrict(restrictOutOfRange);
                                            }
                                        }
                                        else
                                        {
                                            subFolder.Items.MAPITable.Sort("Start");
                                            destinationSubFolder.Items.MAPITable.Sort("Start");
                                        }
                                    }
                                    break;
                                // Tasks are filtered on completion, not on a date. Incomplete
                                // tasks migrate, and completed ones become archive candidates.
                                case "Tasks":
                                    {
                                        subFolder.Items.MAPITable.Columns = "To, Body, EntryID, DueDate, Subject, Complete";
                                        destinationSubFolder.Items.MAPITable.Columns = "To, Body, DueDate, Subject, Complete";

                                        // The filter is switched on by the configuration's
                                        // appointment threshold, not by the method's threshold
                                        // parameters. Even so, the threshold value is never used
                                        // in the restriction.
                                        if (configuration.HistoricAppointmentDateThreshold != null)
                                        {
                                            string restriction = "[Complete] = 'False'";
                                            restrictedSourceItems = subFolder.Items.Restrict(restriction);
                                            restrictedSourceItems.Sort("DueDate");
                                            if (archiveTopFolder != null)
                                            {
                                                string restrictOutOfRange = "[Complete] = 'True'";
                                                restrictedDestinationItems = subFolder.Items.Restrict(restrictOutOfRange);
                                            }
                                        }
                                        else
                                        {
                                            subFolder.Items.MAPITable.Sort("DueDate");
                                            destinationSubFolder.Items.MAPITable.Sort("DueDate");
                                        }
                                    }
                                    break;
                                // Sent and deleted items share one setup and are filtered on
                                // LastModificationTime against the mail threshold.
                                case "Sent Items":
                                case "Deleted Items":
                                    {
                                        subFolder.Items.MAPITable.Columns = "To, Body, EntryID, LastModificationTime";
                                        destinationSubFolder.Items.MAPITable.Columns = "To, Body, LastModificationTime";
                                        if (historicMailDateThreshold != null)
                                        {
                                            System.DateTime criticalDate = (System.DateTime)historicMailDateThreshold;
                                            // Unlike the Mail case, the filtered set is not sorted
                                            // here.
                                            string restriction = string.Format("[LastModificationTime] > '{0:yyyy'-'MM'-'dd}'", criticalDate);
                                            restrictedSourceItems = subFolder.Items.Restrict(restriction);
                                            if (archiveTopFolder != null)
                                            {
                                                string restrictionOutOfRange = string.Format("[LastModificationTime] <= '{0:yyyy'-'MM'-'dd}'", criticalDate);
                                                restrictedDestinationItems = subFolder.Items.Restrict(restrictionOutOfRange);
                                            }
                                        }
                                        else
                                        {
                                            // Without a threshold, both tables are sorted by
                                            // ReceivedTime even though the chosen columns do not
                                            // include it.
                                            subFolder.Items.MAPITable.Sort("ReceivedTime");
                                            destinationSubFolder.Items.MAPITable.Sort("ReceivedTime");
                                        }
                                    }
                                    break;
                                // Any other type string gets no date filter. Items are only sorted
                                // by recipient, and every one is a candidate.
                                default:
                                    {
                                        subFolder.Items.MAPITable.Columns = "To, Body, EntryID";
                                        destinationSubFolder.Items.MAPITable.Columns = "To, Body";

                                        // sort by To since all are email messages and sorting will make the destination identifier algorithm have a better chance of success
                                        subFolder.Items.MAPITable.Sort("To");
                                        destinationSubFolder.Items.MAPITable.Sort("To");
                                    }
                                    break;
                            }

                            // Holds the source candidates: the date-filtered set when one exists,
                            // otherwise every item in the source folder.
                            List<RDOMail> mail = new List<Redemption.RDOMail>();
                            if (restrictedSourceItems != null)
                            {
                                foreach (RDOMail emailItem in restrictedSourceItems)
                                {
                                    mail.Add(emailItem);
                                }
                            }
                            else
                            {
                                foreach (RDOMail emailItem in subFolder.Items)
                                {
                                    mail.Add(emailItem);
                                }
                            }

                            // Collects entry IDs to copy to the archive: items over the byte
                            // budget from the mail dedupe below, plus the out-of-window items
                            // added after the sync.
                            List<string> mailToArchive = new List<string>(); // Items not to be migrated but to be archived.

                            int destinationCountToStart = destinationSubFolder.Items.Count;

                            // Filtered list of items to sync. Only include emails with a "To" that does not match any existing destination mail's "To".
                            if (mail.Count > 0)
                            {
                                // Entry IDs of source items not found in the destination. They are
                                // copied in chunks and removed from the list as each chunk goes.
                                List<string> mailToSync = new List<string>();

                                // Reports the candidate count before deduplication, so the number
                                // shown may be larger than the number copied.
                                UpdateProgress(
                                            string.Format(Resources.UpdateProgress_0_1_items_tofrom_sourceFolder_2_potentially, verbForUIProgress, mail.Count, subFolderName)
                                            , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);

                                // dedupe logic
                                switch (subFolderTypeStr)
                                {
                                    // Each type has its own case, which reads the destination
                                    // items into small records and then compares each source item
                                    // against them on type-specific fields.
                                    case "Calendar":
                                        {
                                            // Snapshot of destination appointments. If reading
                                            // throws partway, the empty catch keeps what was read,
                                            // and later items are compared only against that part.
                                            List<AppointmentInfo> appts1 = new List<AppointmentInfo>();
                                            try
                                            {
                                                // Items that are not appointments are skipped while
                                                // building the snapshot.
                                                foreach (object destItem in destinationSubFolder.Items)
                                                {
                                                    RDOAppointmentItem appt = destItem as RDOAppointmentItem;
                                                    if (appt != null)
                                                    {
                                                        appts1.Add(new AppointmentInfo()
                                                        {
                                                            Body = appt.Body,
                                                            EntryId = appt.EntryID,
                                                            Recipient = appt.To,
                                                            Start = appt.Start,
                                                            End = appt.End,
                                                            Subject = appt.Subject
                                                        });
                                                    }
                                                }
                                            }
                                            catch (Exception ex) { }

                                            // Logs how many destination appointments were read,
                                            // which bounds how many source items can be treated as
                                            // duplicates.
                                            ClientAppLogging.Log(string.Format("There are {0} Appointment items in destination folder: {1}", appts1.Count, subFolderName), TraceEventType.Verbose, 0);

                                            // compare mails to the destination folder and pull out any mails that the new location already has.
                                            foreach (RDOMail item in mail)
                                            {
                                                // Stays false when there is no match, when the item
                                                // is not an appointment, or when the comparison
                                                // throws. In every one of those cases the item is
                                                // queued for copying.
                                                bool isItemAlreadyInArchive = false;
                                                try
                                                {
                                                    RDOAppointmentItem itemToCopy = item as RDOAppointmentItem;
                                                    // A source item that is not an appointment, or a
                                                    // destination with nothing left to match, skips the
                                                    // comparison, and the item is queued.
                                                    if (itemToCopy != null && appts1.Count > 0)
                                                    {
                                                        for (int i = 0; i < appts1.Count; i++)
                                                        {
                                                            AppointmentInfo destAppt = appts1[i];

                                                            // An appointment counts as present only if
                                                            // recipient, body, subject, start and end all match
                                                            // exactly.
                                                            if ((destAppt.Recipient == itemToCopy.To) && (destAppt.Body == itemToCopy.Body) &&
                                                                (destAppt.Subject == itemToCopy.Subject) && (destAppt.Start == itemToCopy.Start) && (destAppt.End == itemToCopy.End))
                                                            {
                                                                isItemAlreadyInArchive = true;
                                                                // The matched destination record is removed, so each
                                                                // destination item can absorb at most one source
                                                                // item. For example, two identical source
                                                                // appointments against one copy in the destination
                                                                // leave one of them to be copied.
                                                                appts1.RemoveAt(i);
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex) { }

                                                // Calendar, task and note items never count against
                                                // the byte budget; every unmatched item is queued.
                                                if (!isItemAlreadyInArchive)
                                                {
                                                    mailToSync.Add(item.EntryID);
                                                }
                                            }
                                        }
                                        break;
                                    // Tasks use the same snapshot-and-match pattern, matching on
                                    // recipient, body, subject and due date.
                                    case "Tasks":
                                        {
                                            // Destination tasks are read into this list; a read
                                            // failure keeps the records taken so far.
                                            List<TaskInfo> appts1 = new List<TaskInfo>();
                                            try
                                            {
                                                foreach (object destItem in destinationSubFolder.Items)
                                                {
                                                    RDOTaskItem appt = destItem as RDOTaskItem;
                                                    if (appt != null)
                                                    {
                                                        appts1.Add(new TaskInfo()
                                                        {
                                                            Body = appt.Body,
                                                            EntryId = appt.EntryID,
                                                            Recipient = appt.To,
                                                            DueDate = appt.DueDate,
                                                            Subject = appt.Subject
                                                        });
                                                    }
                                                }
                                            }
                                            catch (Exception ex) { }

                                            ClientAppLogging.Log(string.Format("There are {0} Task items in destination folder: {1}", appts1.Count, subFolderName), TraceEventType.Verbose, 0);

                                            // compare mails to the destination folder and pull out any mails that the new location already has.
                                            foreach (RDOMail item in mail)
                                            {
                                                bool isItemAlreadyInArchive = false;
                                                try
                                                {
                                                    RDOTaskItem itemToCopy = item as RDOTaskItem;
                                                    if (itemToCopy != null && appts1.Count > 0)
                                                    {
                                                        for (int i = 0; i < appts1.Count; i++)
                                                        {
                                                            TaskInfo destAppt = appts1[i];

                                                            // All four task fields must match exactly.
                                                            // Completion state is not compared.
                                                            if ((destAppt.Recipient == itemToCopy.To) && (destAppt.Body == itemToCopy.Body)
                                                                && (destAppt.Subject == itemToCopy.Subject) && (destAppt.DueDate == itemToCopy.DueDate))
                                                            {
                                                                isItemAlreadyInArchive = true;
                                                                appts1.RemoveAt(i);
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex) { }

                                                if (!isItemAlreadyInArchive)
                                                {
                                                    mailToSync.Add(item.EntryID);
                                                }
                                            }
                                        }
                                        break;
                                    // Notes use the same pattern, matching on recipient, body and
                                    // subject only.
                                    case "Notes":
                                        {
                                            List<NoteInfo> notes = new List<NoteInfo>();
                                            try
                                            {
                                                foreach (object destItem in destinationSubFolder.Items)
                                                {
                                                    RDONoteItem note = destItem as RDONoteItem;
                                                    if (note != null)
                                                    {
                                                        notes.Add(new NoteInfo()
                                                        {
                                                            Body = note.Body,
                                                            EntryId = note.EntryID,
                                                            Recipient = note.To,
                                                            Subject = note.Subject
                                                        });
                                                    }
                                                }
                                            }
                                            catch (Exception ex) { }

                                            ClientAppLogging.Log(string.Format("There are {0} Note items in destination folder: {1}", notes.Count, subFolderName), TraceEventType.Verbose, 0);

                                            // compare mails to the destination folder and pull out any mails that the new location already has.
                                            foreach (RDOMail item in mail)
                                            {
                                                bool isItemAlreadyInArchive = false;
                                                try
                                                {
                                                    RDONoteItem itemToCopy = item as RDONoteItem;
                                                    if (itemToCopy != null && notes.Count > 0)
                                                    {
                                                        for (int i = 0; i < notes.Count; i++)
                                                        {
                                                            NoteInfo destAppt = notes[i];

                                                            // Two notes with the same recipient, body and
                                                            // subject are treated as the same note.
                                                            if ((destAppt.Recipient == itemToCopy.To) && (destAppt.Body == itemToCopy.Body)
                                                                && (destAppt.Subject == itemToCopy.Subject))
                                                            {
                                                                isItemAlreadyInArchive = true;
                                                                notes.RemoveAt(i);
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex) { }

                                                if (!isItemAlreadyInArchive)
                                                {
                                                    mailToSync.Add(item.EntryID);
                                                }
                                            }
                                        }
                                        break;
                                    // Contacts are matched on more fields. Unlike the calendar,
                                    // task and note cases, a comparison failure here is logged and
                                    // counted as an item failure.
                                    case "Contacts":
                                        {
                                            List<ContactInfo> contacts = new List<ContactInfo>();
                                            try
                                            {
                                                foreach (object destItem in destinationSubFolder.Items)
                                                {
                                                    RDOContactItem contact = destItem as RDOContactItem;
                                                    if (contact != null)
                                                    {
                                                        // Only these fields are kept per destination
                                                        // contact. FullName is read but not used in the
                                                        // match below.
                                                        contacts.Add(new ContactInfo()
                                                        {
                                                            Body = contact.Body,
                                                            EntryId = contact.EntryID,
                                                            Recipient = contact.To,
                                                            Address = contact.BusinessAddress,
                                                            FullName = contact.FullName,
                                                            FirstName = contact.FirstName,
                                                            LastName = contact.LastName,
                                                            CompanyName = contact.CompanyName,
                                                            PhoneNumber = contact.PrimaryTelephoneNumber
                                                        });
                                                    }
                                                }
                                            }
                                            catch (Exception ex) { }

                                            ClientAppLogging.Log(string.Format("There are {0} Contact items in destination folder: {1}", contacts.Count, subFolderName), TraceEventType.Verbose, 0);

                                            // compare mails to the destination folder and pull out any mails that the new location already has.
                                            foreach (RDOMail item in mail)
                                            {
                                                bool isItemAlreadyInArchive = false;
                                                try
                                                {
                                                    RDOContactItem itemToCopy = item as RDOContactItem;
                                                    // A source item that is not a contact skips matching
                                                    // and is queued for copying.
                                                    if (itemToCopy != null && contacts.Count > 0)
                                                    {
                                                        for (int i = 0; i < contacts.Count; i++)
                                                        {
                                                            ContactInfo destAppt = contacts[i];

                                                            // A contact counts as present only if recipient,
                                                            // body, business address, company, first name, last
                                                            // name and primary phone all match.
                                                            if ((destAppt.Recipient == itemToCopy.To) && (destAppt.Body == itemToCopy.Body)
                                                                && (destAppt.Address == itemToCopy.BusinessAddress) && (destAppt.CompanyName == itemToCopy.CompanyName)
                                                                && (destAppt.FirstName == itemToCopy.FirstName) && (destAppt.LastName == itemToCopy.LastName)
                                                                && (destAppt.PhoneNumber == itemToCopy.PrimaryTelephoneNumber))
                                                            {
                                                                isItemAlreadyInArchive = true;
                                                                contacts.RemoveAt(i);
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Reached only when the comparison throws. The item
                                                    // is still queued below, since the flag stays false.
                                                    string msg = string.Format("Error copying item but continuing with remaining items in sourceFolder {0}.", subFolder.Name);
                                                    ClientAppLogging.Log(msg, ex, TraceEventType.Error, 2000420);
                                                    statistics.RecordError(ex.Message, msg);
                                                    statistics.MR.NEW_NumItemsFail++;
                                                    hadError = true;
                                                }

                                                // Like the other non-mail types, contacts ignore the
                                                // byte budget.
                                                if (!isItemAlreadyInArchive)
                                                {
                                                    mailToSync.Add(item.EntryID);
                                                }
                                            }
                                        }
                                        break;
                                    // Mail, sent, deleted and every other type string share this
                                    // case, which is the only one that spends the byte budget.
                                    case "Mail":
                                    case "Sent Items":
                                    case "Deleted Items":
                                    default:
                                        {// Use default compare of only 2 fields

                                            // Snapshot of destination messages as recipient and
                                            // body pairs; reading stops silently at the first
                                            // failure.
                                            List<EmailInfo> listOfMailAlreadyInDestination = new List<EmailInfo>();
                                            try
                                            {
                                                // Enumeration here casts every destination item to
                                                // RDOMail.
                                                foreach (RDOMail destMail1 in destinationSubFolder.Items)
                                                {
                                                    listOfMailAlreadyInDestination.Add(new EmailInfo()
                                                    {
                                                        Body = destMail1.Body,
                                                        EntryId = destMail1.EntryID,
                                                        Recipient = destMail1.To
                                                    });
                                                }
                                            }
                                            catch (Exception ex) { }
                                            ClientAppLogging.Log(string.Format("There are {0} Email items in destination folder: {1} prior to this pass", listOfMailAlreadyInDestination.Count, subFolderName), TraceEventType.Verbose, 0);

                                            // compare mails to the destination folder and pull out any mails that the new location already has.
                                            foreach (RDOMail item in mail)
                                            {
                                                bool isItemAlreadyInArchive = false;
                                                try
                                                {
                                                    if (listOfMailAlreadyInDestination.Count > 0)
                                                    {
                                                        // Linear scan, so the work grows with source count
                                                        // times destination count; each match shrinks the
                                                        // list.
                                                        for (int i = 0; i < listOfMailAlreadyInDestination.Count; i++)
                                                        {
                                                            EmailInfo compareEmail = listOfMailAlreadyInDestination[i];

                                                            // this also has the effect of de-dupping the email to the account
                                                            if ((compareEmail.Recipient == item.To) && (compareEmail.Body == item.Body))
                                                            {
                                                                // The match is on recipient and body only, so two
                                                                // different messages with the same recipient and
                                                                // body count as duplicates.
                                                                isItemAlreadyInArchive = true;
                                                                listOfMailAlreadyInDestination.RemoveAt(i);
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // On a comparison failure the item is counted as
                                                    // failed but still goes through the budget check
                                                    // below.
                                                    string msg = string.Format("Error copying item but continuing with remaining items in sourceFolder {0}.", subFolder.Name);
                                                    ClientAppLogging.Log(msg, ex, TraceEventType.Error, 2000423);
                                                    statistics.RecordError(ex.Message, msg);
                                                    statistics.MR.NEW_NumItemsFail++;
                                                    hadError = true;
                                                }

                                                // Unmatched messages are either queued for the
                                                // destination or, once the budget runs out, sent to
                                                // the archive list.
                                                if (!isItemAlreadyInArchive)
                                                {
                                                    // When the budget equals the no-limit marker, every
                                                    // unmatched message is queued and the budget is left
                                                    // unchanged.
                                                    if (remainingBytesOfMailToMigrateInFolder == noLimitToMailBytes)
                                                    {
                                                        mailToSync.Add(item.EntryID);                                                       //means: no limit is being applied
                                                    }
                                                    else
                                                    {
                                                        // An item is taken only while the budget is positive
                                                        // and strictly larger than its size. For example,
                                                        // with 5000 left, a 3000-byte item leaves 2000, and
                                                        // a following 2500-byte item fails the test.
                                                        if (remainingBytesOfMailToMigrateInFolder > 0 && remainingBytesOfMailToMigrateInFolder > item.Size)
                                                        {
                                                            // The budget is shared through ref with the caller
                                                            // and with later folders at this level, so the drop
                                                            // shows there too.
                                                            remainingBytesOfMailToMigrateInFolder = remainingBytesOfMailToMigrateInFolder - item.Size;
                                                            mailToSync.Add(item.EntryID);
                                                        }
                                                        else
                                                        {
                                                            // The first item that does not fit logs the limit
                                                            // and sets the budget to 0. After that, every
                                                            // remaining message, however small, fails the > 0
                                                            // test and is archived without another log line.
                                                            if (!(remainingBytesOfMailToMigrateInFolder == 0))
                                                            {
                                                                ClientAppLogging.Log(string.Format("Reached size limit while migrating sourceFolder {0} after {1} items. Will archive rest of sourceFolder.", subFolder.Name, mailToSync.Count), TraceEventType.Verbose, 0);
                                                                remainingBytesOfMailToMigrateInFolder = 0;
                                                            }
                                                            // Items over the budget are archived rather than
                                                            // dropped, but only if an archive folder exists when
                                                            // the archive step runs.
                                                            mailToArchive.Add(item.EntryID);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                }

                                // With nothing to copy, every candidate is counted as a skipped
                                // duplicate in the else branch below.
                                if (mailToSync.Count > 0)
                                {
                                    ClientAppLogging.Log(string.Format("{0} {1} items in {2} to {3}/{4}.", verbForLog, mailToSync.Count, subFolder.Name, destTopFolder.Name, subFolderName), TraceEventType.Verbose, 0);

                                    // Breaking the process up into chunks of copies so that interlude progress updates will display
                                    int chunkSizeToUse = 100;
                                    // Captured before the list starts shrinking, so progress
                                    // messages can show the fixed total.
                                    int totalToCopy = mailToSync.Count;
                                    int transferCount = 0;
                                    // Copies up to 100 items per round and removes them from the
                                    // front of the list until it is empty. For example, 250 queued
                                    // items go in rounds of 100, 100 and 50.
                                    while (mailToSync.Count > 0)
                                    {
                                        // transfer the next 100 items to the destination folder
                                        IEnumerable<string> nextRange = mailToSync.Take(chunkSizeToUse);
                                        // Take is lazy, so the chunk is counted and materialized
                                        // before RemoveRange changes the list below.
                                        int countOfNextRange = nextRange.Count();

                                        UpdateProgress(
                                                    string.Format(Resources.UpdateProgress_0_next_1_of_2_items_from_3_starting_at_4, verbForUIProgress, countOfNextRange, totalToCopy, subFolderName, transferCount)
                                                    , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                        // Items are addressed by entry ID and copied from the
                                        // source collection into the destination folder.
                                        subFolder.Items.CopyMultiple(nextRange.ToArray(), destinationSubFolder);
                                        transferCount += countOfNextRange;
                                        // Drops exactly the items just copied; Min guards against
                                        // a count larger than what remains.
                                        mailToSync.RemoveRange(0, System.Math.Min(mailToSync.Count, countOfNextRange));
                                        // This holds only after the first full chunk when more
                                        // remain, so the trace gets one "first 100" line for a
                                        // long folder.
                                        if (transferCount == chunkSizeToUse && mailToSync.Count > 0)
                                        {
                                            sbCumulativeTrace.AppendLine(string.Format("{0}: Added first {1} items", subFolderName, countOfNextRange));
                                        }
                                        // Success and per-type counters grow by chunk, so they
                                        // stay current for the interim update sent below.
                                        statistics.MR.NEW_NumItemsSuccess += countOfNextRange;

                                        // Created-item counts are split by type string; any type
                                        // not listed counts as a message.
                                        switch (subFolderTypeStr)
                                        {
                                            case "Calendar":
                                                statistics.NumberOfAppointmentsCreated += countOfNextRange;
                                                break;
                                            case "Contacts":
                                                statistics.NumberOfContactsCreated += countOfNextRange;
                                                break;
                                            case "Tasks":
                                                statistics.NumberOfTasksCreated += countOfNextRange;
                                                break;
                                            case "Notes":
                                                statistics.NumberOfNotesCreated += countOfNextRange;
                                                break;
                                            case "Mail": // default types are messages
                                            default:
                                                statistics.NumberOfMessagesCreated += countOfNextRange;
                                                break;
                                        }

                                        // Send an event so the client knows how far along we are. This is used by the client to keep the computer awake.
                                        var interLudeMigrationUpdate = new BravoTro.MigrationAssistant.WebServiceObjects.MigrationUpdate("Intermediate Migration Update - Partial", BravoTro.MigrationAssistant.WebServiceObjects.migrationUpdateMarkEnum.intermediate, statistics.MR);
                                        // Sent once per chunk with the current statistics, so the
                                        // client hears from a long folder every 100 items.
                                        _clientOperations.SendMigrationUpdate(interLudeMigrationUpdate);
                                    }
                                    // transferCount now equals totalToCopy, since the loop runs
                                    // until the list is empty.
                                    sbCumulativeTrace.AppendLine(string.Format("{0}: Added {1} items", subFolderName, transferCount));

                                    // Every candidate not copied counts as a skipped duplicate.
                                    // For mail, that includes messages sent to the archive by the
                                    // byte budget.
                                    switch (subFolderTypeStr)
                                    {
                                        case "Calendar":
                                            statistics.NumberOfDuplicateAppointmentsSkipped += mail.Count - transferCount;
                                            break;
                                        case "Contacts":
                                            statistics.NumberOfDuplicateContactsSkipped += mail.Count - transferCount;
                                            break;
                                        case "Tasks":
                                            statistics.NumberOfDuplicateTasksSkipped += mail.Count - transferCount;
                                            break;
                                        case "Notes":
                                            statistics.NumberOfDuplicateNotesSkipped += mail.Count - transferCount;
                                            break;
                                        case "Mail": // default types are messages
                                        default:
                                            statistics.NumberOfDuplicateMessagesSkipped += mail.Count - transferCount;
                                            break;
                                    }
                                    // Reports the final copied count for this folder at the same
                                    // progress point, since progress advances only between
                                    // folders.
                                    UpdateProgress(
                                                    string.Format(Resources.UpdateProgress_Completed_0_1_items_from_2, verbForUIProgress, transferCount, subFolderName)
                                                    , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                }
                                else
                                {
                                    // Reached when every candidate matched something in the
                                    // destination, or went to the archive list.
                                    sbCumulativeTrace.AppendLine(string.Format("{0}: No items to copy", subFolder.Name));
                                    ClientAppLogging.Log(string.Format("No new items to copy from {0} to {1} in {2}.", subFolder.Name, subFolderName, destTopFolder.Name), TraceEventType.Verbose, 0);

                                    // All candidates are counted as duplicates here, split by type
                                    // as in the copy branch.
                                    switch (subFolderTypeStr)
                                    {
                                        case "Calendar":
                                            statistics.NumberOfDuplicateAppointmentsSkipped += mail.Count;
                                            break;
                                        case "Contacts":
                                            statistics.NumberOfDuplicateContactsSkipped += mail.Count;
                                            break;
                                        case "Tasks":
                                            statistics.NumberOfDuplicateTasksSkipped += mail.Count;
                                            break;
                                        case "Notes":
                                            statistics.NumberOfDuplicateNotesSkipped += mail.Count;
                                            break;
                                        case "Mail": // default types are messages
                                        default:
                                            statistics.NumberOfDuplicateMessagesSkipped += mail.Count;
                                            break;
                                    }
                                }
                                numberMigratedToThisFolder = mailToSync.Count; // This might be a slight over count if we're doing an incremental move and we de-dupe based on identifiers.
                            }
                            else
                            {
                                //No individual items to sync. Nothing to do.
                                ClientAppLogging.Log(string.Format("No individual items to migrate in sourceFolder {0}.", subFolder.Name), TraceEventType.Verbose, 0);
                            }

                            // Archive items that are out of our required incremental window. This could be a calendar item that should not be migrated because it has ended.
                            if (restrictedDestinationItems != null && restrictedDestinationItems.Count > 0)
                            {
                                foreach (RDOMail item in restrictedDestinationItems)
                                {
                                    mailToArchive.Add(item.EntryID);
                                }
                            }

                            // Runs after the sync and copies budget-overflow and out-of-window
                            // items to a same-named folder under the archive root. With no archive
                            // root, the collected IDs are ignored.
                            if (mailToArchive.Count > 0 && archiveTopFolder != null)
                            {
                                // Need to create destination archive folder if it does not already exist
                                try
                                {
                                    Redemption.RDOFolders subFolders2 = null;
                                    subFolders2 = archiveTopFolder.Folders;
                                    // Looks for the archive folder by the trimmed destination name
                                    // among the archive root's direct children, and creates it
                                    // when missing.
                                    Redemption.RDOFolder targetFolder = FindFolder(subFolders2, subFolderName);
                                    if (targetFolder == null)
                                    {
                                        targetFolder = archiveTopFolder.Folders.Add(subFolderName);
                                    }
                                    if (targetFolder == null)
                                    {
                                        // Could not create a destination folder.
                                        ClientAppLogging.Log(string.Format("Archive folder: {0} could not be created.", subFolderName), System.Diagnostics.TraceEventType.Error, 2000410);
                                        targetFolder = archiveTopFolder; // This means we archive everything even if it would have been a migration including our main folders (inbox, calendar, etc...)
                                    }
                                    else
                                    {
                                        ClientAppLogging.Log(string.Format("Archiving {0} items in {1} to {2}/{3}.", mailToArchive.Count, subFolder.Name, archiveTopFolder.Name, targetFolder.Name), TraceEventType.Verbose, 0);
                                        sbCumulativeTrace.AppendLine(string.Format("{0}: Archived {1} items", subFolder.Name, mailToArchive.Count));

                                        UpdateProgress(
                                                        string.Format(Resources.UpdateProgress_Archiving_0_older_from_1, mailToArchive.Count, subFolder.Name)
                                                        , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                        subFolder.Items.CopyMultiple(mailToArchive.ToArray(), targetFolder);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ClientAppLogging.Log(string.Format("Exception archiving {0} older items in {1} to {2}/{3}.", mailToArchive.Count, subFolder.Name, archiveTopFolder.Name, subFolderName), ex, System.Diagnostics.TraceEventType.Error, 2000485);
                                }
                            }

                            // Recursion into nested folders is allowed unless a byte budget is
                            // active and this is a mail folder.
                            bool recurseOnSubFolders = true; // default for mail folders
                            if (remainingBytesOfMailToMigrateInFolder != noLimitToMailBytes) // if remainingBytesOfMailToMigrateInFolder == noLimitToMailBytes this means must migrate everything and size checking was skipped.
                            {
                                if (subFolderTypeStr == "Mail") // if this is a mail folder, check that it is within user specified subfolder size limit
                                {
                                    // Under a budget, only a level-0 Inbox or Sent Items mail
                                    // folder may still recurse, and only if the budget covers its
                                    // subfolders; any other mail folder does not.
                                    if (level == 0 && (subFolder.Name.Equals("INBOX", System.StringComparison.InvariantCultureIgnoreCase)
                                         || subFolder.Name.Equals(Resources.FolderName_Inbox, System.StringComparison.InvariantCultureIgnoreCase)
                                         || subFolder.Name.Equals(Resources.FolderName_SentItems, System.StringComparison.InvariantCultureIgnoreCase)
                                         || subFolderTypeStr == "Sent Items"))
                                    {
                                        // An exhausted budget, which the dedupe step sets to 0
                                        // once a message did not fit, sends the subfolders to the
                                        // archive.
                                        if (remainingBytesOfMailToMigrateInFolder <= 0)
                                        {
                                            recurseOnSubFolders = false;
                                            ClientAppLogging.Log(string.Format("Will archive subfolders of {0} because size limit reached", subFolder.Name), TraceEventType.Verbose, 0);
                                        }
                                        else
                                        {
                                            // The total size of the nested folders is compared
                                            // against what is left, and recursion is allowed only
                                            // if they fit entirely.
                                            double subFolderSize = CalculateSubFoldersSize(subFolder);
                                            // The check is all or nothing. For example, 10 MB left
                                            // against 12 MB of subfolders archives them all rather
                                            // than migrating part.
                                            if (remainingBytesOfMailToMigrateInFolder <= subFolderSize)
                                            {
                                                recurseOnSubFolders = false;
                                                ClientAppLogging.Log(string.Format("Will archive subfolders of {0} because size {1} exceeds remaining limit {2}", subFolder.Name, subFolderSize, remainingBytesOfMailToMigrateInFolder), TraceEventType.Verbose, 0);
                                            }
                                            else
                                            {
                                                ClientAppLogging.Log(string.Format("Will migrate subfolders of {0} because size {1} is less than remaining limit {2}", subFolder.Name, subFolderSize, remainingBytesOfMailToMigrateInFolder), TraceEventType.Verbose, 0);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // warn that we not expecting this condition
                                        ClientAppLogging.Log(string.Format("Unexpected event. Will archive subfolders of {0} of type {1} at level {2}", subFolder.Name, subFolderTypeStr, level), TraceEventType.Warning, 0);
                                        // Mail folders other than the top-level inbox and sent
                                        // folders reach here under an active budget, and their
                                        // subfolders go to the archive path.
                                        recurseOnSubFolders = false;
                                    }
                                }
                            }
                            // Nested folders are migrated, archived, or reported as skipped; a
                            // folder with no children skips this block.
                            if (subFolder.Folders.Count > 0)
                            {
                                // The migrate path hands the children this folder's progress
                                // slice, from its start up to the start of the next folder's
                                // slice.
                                if (recurseOnSubFolders)
                                {
                                    UpdateProgress(
                                                    string.Format(Resources.UpdateProgress_0_1_folders_tofrom_2, verbForUIProgress, subFolder.Folders.Count, subFolder.Name)
                                                    , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                    try
                                    { // Recursively migrate all the subfolders of the source topFolder
                                        // For the recursive call, the archive root becomes the
                                        // same-named folder under the current archive root, so
                                        // archived children land in a matching tree.
                                        Redemption.RDOFolder archiveSubFolder = null;
                                        // With no archive root, the children are migrated with a
                                        // null archive, which makes every child take the migrate
                                        // path.
                                        if (archiveTopFolder != null)
                                        {
                                            Redemption.RDOFolders targetSubFolders = archiveTopFolder.Folders;
                                            // Searches only the archive root's direct children, by
                                            // the trimmed name.
                                            archiveSubFolder = FindFolder(targetSubFolders, subFolderName);
                                            if (archiveSubFolder == null)
                                            {
                                                try
                                                {
                                                    archiveSubFolder = archiveTopFolder.Folders.Add(subFolderName);
                                                }
                                                catch (Exception ex)
                                                {
                                                    ClientAppLogging.Log(string.Format("Exception creating provisional archive sourceFolder: {0} in {1}.", subFolderName, archiveTopFolder.Name), ex, System.Diagnostics.TraceEventType.Error, 2000414);
                                                }
                                                if (archiveSubFolder == null)
                                                {
                                                    ClientAppLogging.Log(string.Format("New provisional archive sourceFolder: {0} was not created in {1}.", subFolderName, archiveTopFolder.Name), TraceEventType.Warning, 0);
                                                    archiveSubFolder = archiveTopFolder; // This means we archive everything even if it would have been a migration including our main folders (inbox, calendar, etc...)
                                                }
                                            }
                                        }
                                        // The noLimitToMailBytes field is passed as the child's
                                        // budget. The child's budget therefore equals the no-limit
                                        // marker, so no byte limit applies at any deeper level,
                                        // and this level's remaining budget is not changed by the
                                        // children.
                                        MigrateFolders(configuration, subFolder, destinationSubFolder, archiveSubFolder, completionRangeStart + currentFolderCount * rangePerFolder, completionRangeStart + (currentFolderCount + 1) * rangePerFolder, taskNumber, verbForUIProgress, verbForLog, statistics, ref sbCumulativeTrace, historicMailDateThreshold, historicAppointmentDateThreshold, ref noLimitToMailBytes, level + 1); // Recursive call to transfer this sub folder
                                    }
                                    catch (Exception ex)
                                    {
                                        // Fatal conditions are recognized by searching the
                                        // exception's full text for storage-full and out-of-memory
                                        // error names.
                                        string exceptionString = ex.ToString();
                                        // A full medium or out-of-memory error propagates, so the
                                        // outer catch of this folder and of every caller level
                                        // records it again and rethrows, ending the whole
                                        // migration.
                                        if (exceptionString.Contains("STG_E_MEDIUMFULL") || exceptionString.Contains("MAPI_E_NOT_ENOUGH_MEMORY") || exceptionString.Contains("MAPI_E_NOT_ENOUGH_DISK"))
                                        {
                                            ClientAppLogging.Log(string.Format("Fatal exception in migration of folders in '{0}'. Folder migration will be aborted.", subFolder.Name), ex, TraceEventType.Error, 2000431);
                                            throw (ex);
                                        }
                                        // Any other child failure counts this folder as failed and
                                        // blocks its success count, but siblings still run.
                                        statistics.MR.NEW_NumFoldersFail++;
                                        ClientAppLogging.Log(string.Format("Exception in migration of folders in {0}, continuing with other folders.", subFolder), ex, TraceEventType.Error, 2000430);
                                        hadError = true;
                                    }
                                }
                                else if (archiveTopFolder != null)
                                {
                                    // Too big to copy. Just archive the sub folders. First find or create this folder
                                    UpdateProgress(
                                                    string.Format(Resources.UpdateProgress_Archiving_0_folders_tofrom_1, subFolder.Folders.Count, archiveTopFolder.Name)
                                                    , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                    // Archive-only path for the children of an over-budget inbox
                                    // or sent folder. They are copied into a same-named archive
                                    // folder, which falls back to the archive root.
                                    try
                                    {
                                        Redemption.RDOFolder archiveSubFolder = null;
                                        Redemption.RDOFolders subFolders2 = null;
                                        subFolders2 = archiveTopFolder.Folders;
                                        // Find-or-create, as on the migrate path. When creation
                                        // fails, the archive root itself receives the children.
                                        archiveSubFolder = FindFolder(subFolders2, subFolderName);
                                        if (archiveSubFolder == null)
                                        {
                                            try
                                            {
                                                archiveSubFolder = archiveTopFolder.Folders.Add(subFolderName);
                                                ClientAppLogging.Log(string.Format("Archive folder: {0} was created in {1}.", subFolderName, archiveTopFolder.Name), TraceEventType.Verbose, 0);
                                            }
                                            catch (Exception ex)
                                            {
                                                ClientAppLogging.Log(string.Format("Exception creating an archive folder: {0} in {1}.", subFolderName, archiveTopFolder.Name), ex, System.Diagnostics.TraceEventType.Error, 2000415);
                                            }
                                            if (archiveSubFolder == null)
                                            {
                                                ClientAppLogging.Log(string.Format("Archive folder: '{0}' was not created in {1}.", subFolderName, archiveTopFolder.Name), TraceEventType.Warning, 0);
                                                archiveSubFolder = archiveTopFolder;
                                            }
                                        }
                                        // Null thresholds mean the child call applies no date
                                        // filter, so every item is a candidate.
                                        DateTime? datenull = null;
                                        // With a null archive, every in-scope child takes the
                                        // migrate path, and dedupe copies items into the archive
                                        // folder. The verb arguments change the progress and log
                                        // wording to archiving.
                                        MigrateFolders(configuration, subFolder, archiveSubFolder, null, completionRangeStart + currentFolderCount * rangePerFolder, completionRangeStart + (currentFolderCount + 1) * rangePerFolder, taskNumber, Resources.UpdateProgress_Verb_Archiving, "Archiving", statistics, ref sbCumulativeTrace, datenull, datenull, ref noLimitToMailBytes, level + 1); // Recursive call to transfer this sub folder
                                    }
                                    catch (Exception e)
                                    {
                                        // Uses the same fatal-error test as the migrate path;
                                        // other archive failures are logged only, without a
                                        // failure count or error record.
                                        string exceptionString = e.ToString();
                                        if (exceptionString.Contains("STG_E_MEDIUMFULL") || exceptionString.Contains("MAPI_E_NOT_ENOUGH_MEMORY") || exceptionString.Contains("MAPI_E_NOT_ENOUGH_DISK"))
                                        {
                                            ClientAppLogging.Log(string.Format("Fatal exception in archiving subfolders of '{0}'. Folder migration will be aborted.", subFolder.Name), e, TraceEventType.Error, 2000431);
                                            throw (e);
                                        }
                                        ClientAppLogging.Log(string.Format("Exception in archiving subfolders of {0}", subFolder), e, TraceEventType.Error, 2000430);
                                    }
                                }
                                else
                                {
                                    // Subfolders that needed archiving but had no archive root are
                                    // neither migrated nor archived; the skip is logged and
                                    // recorded as an error.
                                    string msgSkipped = string.Format("Failed to archive subfolders of {0} because archiveTopFolder is null.", subFolder.Name);
                                    ClientAppLogging.Log(msgSkipped, System.Diagnostics.TraceEventType.Warning, 0);
                                    statistics.RecordError(msgSkipped, msgSkipped);
                                }
                            }
                        }
                        // A folder counts as a success only if no step above set hadError. A newly
                        // created folder is counted both at creation and here.
                        if (!hadError)
                        {
                            statistics.MR.NEW_NumFoldersSuccess++;
                        }
                    }
                    catch (Exception e)
                    {
                        // Each folder-level exception is added to the error list and the trace
                        // before the fatal check decides whether to rethrow.
                        statistics.RecordError(e.Message, string.Format("Exception while {0} sourceFolder {1}.", verbForLog, subFolder.Name));
                        sbCumulativeTrace.AppendLine(string.Format("{0}: Exception while {1}", subFolder.Name, verbForLog));

                        statistics.MR.NEW_NumFoldersFail++;
                        // Uses the same error-name test as the recursion handlers. A match
                        // rethrows and stops the loop, so remaining sibling folders are not
                        // processed.
                        string exceptionString = e.ToString();
                        if (exceptionString.Contains("STG_E_MEDIUMFULL") || exceptionString.Contains("MAPI_E_NOT_ENOUGH_MEMORY") || exceptionString.Contains("MAPI_E_NOT_ENOUGH_DISK"))
                        {
                            string msg = string.Format("Fatal exception in Folder '{0}'. Folder migration will be aborted.", subFolder.Name);
                            ClientAppLogging.Log(msg, e, TraceEventType.Error, 2000431);
                            statistics.RecordError("Aborting migration due to disk full", msg);
                            // The rethrow reaches the caller. When the caller is a recursive call
                            // from a parent level, that parent's handlers run in turn.
                            throw (e);
                        }
                        else
                        {
                            // Non-fatal errors are logged, and the loop continues with the next
                            // folder.
                            string msg = string.Format("Error in Folder '{0}'.", subFolder.Name);
                            ClientAppLogging.Log(msg, e, TraceEventType.Error, 2000431);
                        }
                    }
                }
                else
                {
                    // Migrating out of space so archive the remaining sub folder (recursivly)
                    ClientAppLogging.Log(string.Format("Archiving sourceFolder {0} and its subfolders; type {1} at level {2}.", subFolder.Name, subFolderTypeStr, level), System.Diagnostics.TraceEventType.Verbose, 0);
                    // Archive-whole-folder branch: every item is copied to a same-named folder
                    // under the archive root, with no dedupe, no date filter and no budget, and
                    // then the children are handled.
                    try
                    {
                        Redemption.RDOFolders subFolders2 = null;
                        Redemption.RDOFolder destinationSubFolder = null;

                        // Get or create destination folder
                        subFolders2 = archiveTopFolder.Folders;
                        // Find-or-create as elsewhere. A failed creation falls back to copying
                        // into the archive root itself.
                        destinationSubFolder = FindFolder(subFolders2, subFolderName);
                        if (destinationSubFolder == null)
                        {
                            try
                            {
                                destinationSubFolder = archiveTopFolder.Folders.Add(subFolderName);
                            }
                            catch (Exception ex)
                            {
                                string msg = string.Format("Exception creating archive sourceFolder: {0} in {1}.", subFolderName, archiveTopFolder.Name);
                                ClientAppLogging.Log(msg, ex, System.Diagnostics.TraceEventType.Error, 2000431);
                                statistics.RecordError(ex.Message, msg);
                            }
                            if (destinationSubFolder == null)
                            {
                                ClientAppLogging.Log(string.Format("New archive sourceFolder: {0} was not created in {1}.", subFolderName, archiveTopFolder.Name), TraceEventType.Warning, 0);
                                destinationSubFolder = archiveTopFolder; // This means we archive everything even if it would have been a migration including our main folders (inbox, calendar, etc...)
                            }
                        }
                        // Folders with no items skip straight to their children.
                        if (subFolder.Items.Count > 0)
                        {
                            List<string> mailToArchiveNoscreening = new List<string>(); // Items not to be migrated but to be archived.
                            // Every source item's entry ID is collected, with no screening by
                            // date, size or duplicates.
                            foreach (RDOMail item in subFolder.Items)
                            {
                                mailToArchiveNoscreening.Add(item.EntryID);
                            }
                            ClientAppLogging.Log(string.Format("Archiving all {0} items in {1} to {2}/{3}.", mailToArchiveNoscreening.Count, subFolder.Name, destTopFolder.Name, archiveTopFolder.Name), TraceEventType.Verbose, 0);
                            sbCumulativeTrace.AppendLine(string.Format("{0}: Archived all {1} items", subFolder.Name, mailToArchiveNoscreening.Count));
                            UpdateProgress(
                                            string.Format(Resources.UpdateProgress_Archiving_all_0_items_from_1, mailToArchiveNoscreening.Count, subFolder.Name)
                                            , completionRangeStart + currentFolderCount * rangePerFolder, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                            // One copy call moves all the items, with no chunking and no interim
                            // updates.
                            subFolder.Items.CopyMultiple(mailToArchiveNoscreening.ToArray(), destinationSubFolder);
                        }
                        else
                        {
                            ClientAppLogging.Log(string.Format("No items in {0} to archive.", subFolder.Name), TraceEventType.Verbose, 0);
                        }

                        // Children of an archived folder are processed too, with this folder's
                        // progress slice.
                        if (subFolder.Folders.Count > 0)
                        {
                            // Recursively archive all the subfolders of the source topFolder.
                            ClientAppLogging.Log(string.Format("Archive the {0} subfolders of {1}.", subFolder.Folders.Count, subFolder.Name), TraceEventType.Verbose, 0);
                            try
                            {
                                // A null archive makes every in-scope child take the migrate path
                                // into the archive folder, with dedupe. The original thresholds
                                // are passed on, so the date filters still apply to the children.
                                MigrateFolders(configuration, subFolder, destinationSubFolder, null, completionRangeStart + currentFolderCount * rangePerFolder, completionRangeStart + (currentFolderCount + 1) * rangePerFolder, taskNumber, Resources.UpdateProgress_Verb_Archiving, "Archiving", statistics, ref sbCumulativeTrace, historicMailDateThreshold, historicAppointmentDateThreshold, ref noLimitToMailBytes, level + 1); // Recursive call to transfer this sub folder
                            }
                            catch (Exception e)
                            {
                                // Same fatal-error test as elsewhere. Here the rethrow is caught
                                // by this branch's outer catch below.
                                string exceptionString = e.ToString();
                                if (exceptionString.Contains("STG_E_MEDIUMFULL") || exceptionString.Contains("MAPI_E_NOT_ENOUGH_MEMORY") || exceptionString.Contains("MAPI_E_NOT_ENOUGH_DISK"))
                                {
                                    string msg = string.Format("Fatal exception in archival of folders. Folder migration will be aborted.");
                                    ClientAppLogging.Log(msg, e, TraceEventType.Error, 2000431);
                                    statistics.RecordError(e.Message, msg);
                                    throw (e);
                                }
                                else
                                {
                                    // Non-fatal archive failures are logged and recorded as
                                    // errors, but do not count a failed folder.
                                    string msg = string.Format("Error in Archiving from Folder '{0}'.", subFolder.Name);
                                    ClientAppLogging.Log(msg, e, TraceEventType.Error, 2000431);
                                    statistics.RecordError(e.Message, msg);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches any failure from this branch, including the one rethrown just
                        // above. It only logs, so control goes on to the next folder.
                        ClientAppLogging.Log(string.Format("Exception archiving all {0} items in {1} to {2}/{3}.", subFolder.Items.Count, subFolder.Name, destTopFolder.Name, archiveTopFolder.Name), ex, System.Diagnostics.TraceEventType.Error, 2000484);
                    }
                }

                // Advances the progress slice for the next folder; a skip via continue above
                // bypasses this step.
                currentFolderCount++;

                // Send an event so the client knows how far along we are. This is used by the client to keep the computer awake.
                var postFolderMigrationUpdate = new BravoTro.MigrationAssistant.WebServiceObjects.MigrationUpdate("Intermediate Migration Update - Post Top Folder", BravoTro.MigrationAssistant.WebServiceObjects.migrationUpdateMarkEnum.intermediate, statistics.MR);
                // Sent once per folder that reaches the end of the loop body, with the current
                // statistics.
                _clientOperations.SendMigrationUpdate(postFolderMigrationUpdate);
            }
        }

    }
}
