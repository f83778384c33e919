/*
 * Walks an Outlook folder tree through Redemption RDO objects to count items and sum sizes for
 * migration statistics, and orders folders for migration. ScanSourceFolder recurses into in-scope
 * subfolders, gets each folder's type from FolderInAllowedScope, and adds raw and date-filtered
 * counts into the shared ClientMigrationStatistics. It also appends one "name count" line per
 * folder to a shared trace builder. ScanDestinationMailbox starts an empty trace and a zero
 * counter, lets ScanDestinationFolder recurse and add plain item counts, then stores the total and
 * a truncated trace as a pre- or post-migration snapshot. SortFolderMigrationOrder groups folders
 * by type in a fixed sequence.
 */
using Redemption;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Common;
using MigrationEngine;
using GALLANIX.Common.Types;

namespace Outlook2016Migrator
{
    public partial class RedemptionManager
    {
        /// <summary>
        /// Scans the topFolder and all sub-folders for items - it will calculate the size of the MAPI entry ID
        /// for each item as this is how Outlook consumes the space on the MSEX database / mailbox size.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="topFolder"></param>
        /// <param name="statistics"></param>
        /// <param name="sbCumulativeTrace"></param>
        /// <returns>Returns the cumulative size of all items in the source.</returns>
        public double ScanSourceFolder(Configuration configuration, RDOFolder topFolder, ClientMigrationStatistics statistics, StringBuilder sbCumulativeTrace)
        {
            // Only the children of topFolder are measured and counted here, never topFolder
            // itself; each recursion level handles its own children, so the returned total covers
            // the whole in-scope subtree below topFolder.
            double cumulativeSizeOfItems = 0.0d;
            // now sequence through all the folders that Outlook knows exist.
            // invoke recursively 
            foreach (RDOFolder folder in topFolder.Folders)
            {
                string folderType;
                // A folder outside the configured scope is skipped together with its whole
                // subtree, because the recursive call below is only reached for in-scope folders.
                if (FolderInAllowedScope(configuration, folder, out folderType))
                {
                    // The size is taken outside the try block, so it stays in the total even if
                    // counting this folder's items later throws.
                    double sizeOfItems = _redemptionHelper.CalculateFolderSize(folder, true);

                    cumulativeSizeOfItems += sizeOfItems;

                    // The folder is counted as a source folder before any item work, so it is
                    // counted even when the counting below fails.
                    statistics.MR.NEW_NumSourceFolders++;
                    RDOItems rdoItems = folder.Items;
                    int numItems = rdoItems.Count;

                    // Starts as the raw count and is replaced only when a date threshold applies a
                    // Restrict; it is also what the trace line reports, even after an exception.
                    int migratableItems = numItems;
                    try
                    {
                        switch (folderType)
                        {
                            // Each case first adds the raw count to the "Unfiltered" counters,
                            // then adds the possibly filtered count to the matching "InSource"
                            // counter and to NEW_NumSourceItems.
                            case "Mail":
                                {

                                    statistics.UnfilteredItemsInSource += numItems;
                                    statistics.UnfilteredMessagesInSource += numItems;

                                    // The column list includes ReceivedTime, the field the date
                                    // restriction below filters on.
                                    rdoItems.MAPITable.Columns = "To, Body, EntryID, ReceivedTime";  //Reduce MAPI columns
                                    RDOItems filteredItems = null;
                                    if (configuration.HistoricMailDateThreshold != null) //restrict count by date filter
                                    {
                                        DateTime historicalDate = configuration.HistoricMailDateThreshold.Value;
                                        // The quoted hyphens in the format are literal, so the
                                        // text does not depend on the culture's date separator; a
                                        // threshold of 5 March 2015 gives "[ReceivedTime] >
                                        // '2015-03-05'".
                                        string filter = string.Format("[ReceivedTime] > '{0:yyyy'-'MM'-'dd}'", historicalDate);
                                        filteredItems = rdoItems.Restrict(filter);
                                        // Only the restricted count is used; the filtered
                                        // collection is not kept after this case.
                                        migratableItems = filteredItems.Count;
                                    }
                                    
                                    statistics.NumberOfMessagesInSource += migratableItems;
                                    statistics.MR.NEW_NumSourceItems += migratableItems;

                                    break;
                                }
                            case "Calendar":
                                {
                                    statistics.UnfilteredAppointmentsInSource += numItems;
                                    statistics.UnfilteredItemsInSource += numItems;

                                    rdoItems.MAPITable.Columns = "To, Body, EntryID, Start, End, IsRecurring, Subject";//Reduce MAPI columns
                                    RDOItems filteredItems = null;
                                    if (configuration.HistoricAppointmentDateThreshold != null) //restrict count by date filter
                                    {
                                        DateTime historicalDate = configuration.HistoricAppointmentDateThreshold.Value;
                                        // A recurring item is counted whatever its End value,
                                        // while a non-recurring one counts only if it ends after
                                        // the threshold; a threshold of 1 January 2016 gives
                                        // "[End] > '2016-01-01' OR [IsRecurring] = 'True'".
                                        string filter = string.Format("[End] > '{0:yyyy'-'MM'-'dd}' OR [IsRecurring] = 'True'", historicalDate);
                                        filteredItems = rdoItems.Restrict(filter);
                                        migratableItems = filteredItems.Count;
                                    }
                                    statistics.NumberOfAppointmentsInSource += migratableItems;
                                    statistics.MR.NEW_NumSourceItems += migratableItems;

                                    break;
                                }
                            case "Tasks":
                            // Journal items share the task counters, so they are added to
                            // UnfilteredTasksInSource and NumberOfTasksInSource.
                            case "Journal Items":
                                {
                                    statistics.UnfilteredTasksInSource += numItems;
                                    statistics.UnfilteredItemsInSource += numItems;

                                    rdoItems.MAPITable.Columns = "To, Body, EntryID, DueDate, Subject, Complete";//Reduce MAPI columns
                                    RDOItems filteredItems = null;
                                    // The restriction runs only when the appointment threshold is
                                    // set, but the filter does not use its date: it counts items
                                    // whose Complete is False.
                                    if (configuration.HistoricAppointmentDateThreshold != null) //restrict count
                                    {
                                        string filter = string.Format("[Complete] = 'False'");
                                        filteredItems = rdoItems.Restrict(filter);
                                        migratableItems = filteredItems.Count;
                                    }

                                    statistics.NumberOfTasksInSource += migratableItems;
                                    statistics.MR.NEW_NumSourceItems += migratableItems;
                                    break;
                                }
                            case "Sent Items":
                            // Sent and deleted items are counted as messages and filtered by
                            // LastModificationTime rather than ReceivedTime, using the mail
                            // threshold.
                            case "Deleted Items":
                                {
                                    statistics.UnfilteredMessagesInSource += numItems;
                                    statistics.UnfilteredItemsInSource += numItems;

                                    rdoItems.MAPITable.Columns = "To, Body, EntryID, LastModificationTime";//Reduce MAPI columns
                                    RDOItems filteredItems = null;
                                    if (configuration.HistoricMailDateThreshold != null) //restrict count by date filter
                                    {
                                        DateTime historicalDate = configuration.HistoricMailDateThreshold.Value;
                                        string filter = string.Format("[LastModificationTime] > '{0:yyyy'-'MM'-'dd}'", historicalDate);
                                        filteredItems = rdoItems.Restrict(filter);
                                        migratableItems = filteredItems.Count;
                                    }
                                    
                                    statistics.NumberOfMessagesInSource += migratableItems;
                                    statistics.MR.NEW_NumSourceItems += migratableItems;
                                    break;
                                }
                            // Contacts and notes are never filtered, so their migratable count
                            // always equals the raw count.
                            case "Contacts":
                                {
                                    statistics.UnfilteredContactsInSource += numItems;
                                    statistics.UnfilteredItemsInSource += numItems;

                                    statistics.NumberOfContactsInSource += numItems;
                                    statistics.MR.NEW_NumSourceItems += numItems;
                                    break;
                                }
                            case "Notes":
                                {
                                    statistics.UnfilteredNotesInSource += numItems;
                                    statistics.UnfilteredItemsInSource += numItems;

                                    statistics.NumberOfNotesInSource += numItems;
                                    statistics.MR.NEW_NumSourceItems += numItems;
                                    break;
                                }
                            // Any other folder type is counted as mail, unfiltered.
                            default:
                                {
                                    statistics.NumberOfMessagesInSource += numItems;
                                    statistics.UnfilteredMessagesInSource += numItems;
                                    statistics.UnfilteredItemsInSource += numItems;

                                    statistics.MR.NEW_NumSourceItems += numItems;
                                    break;
                                }
                        }

                        // recursively count sub-folders
                        cumulativeSizeOfItems += ScanSourceFolder(configuration, folder, statistics, sbCumulativeTrace);
                    }
                    catch (Exception ex)
                    {
                        // The try block covers the switch and the recursive call; a failure is
                        // logged and recorded, counters already incremented stay as they are, and
                        // the loop moves on to the next sibling folder.
                        string logMessage = string.Format("Error scanning source sourceFolder {0}.", folder.Name);

                        ClientAppLogging.Log(logMessage, ex, TraceEventType.Error, (int)LogEvents.SourceScanFilteredFoldersException);
                        statistics.RecordError(ex.Message, logMessage);
                    }
                    // This runs after the recursive call, so a subfolder's line comes before its
                    // parent's: Inbox with 120 items and a subfolder Archive with 40 appends
                    // "Archive 40" and then "Inbox 120".
                    sbCumulativeTrace.AppendLine(string.Format("{0} {1}", folder.Name, migratableItems));
                }
                else
                {
                    ClientAppLogging.Log("Source sourceFolder " + folder.Name + " not included in the specified scopes - not counting.", TraceEventType.Verbose, 0);
                }

            }
            // The sum of the in-scope subfolders' sizes at every depth below topFolder.
            return cumulativeSizeOfItems;
        }

        /// <summary>
        /// Same as ScanSourceMailbox but specifically used for destination mailboxes either pre- or post-migration.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="topFolder"></param>
        /// <param name="statistics"></param>
        /// <param name="post"></param>
        public void ScanDestinationMailbox(Configuration configuration, RDOFolder topFolder, ClientMigrationStatistics statistics, bool post)
        {
            // Each call builds its own trace, so a snapshot holds only the folders from this scan.
            StringBuilder sbCumulativeTrace = new StringBuilder();
            if (post)
            {
                int cumulativeNumberOfItems = 0;
                // Both branches run the same scan and differ only in which statistics fields
                // receive the results.
                ScanDestinationFolder(configuration, topFolder, statistics, sbCumulativeTrace, ref cumulativeNumberOfItems);
                // The total is added with +=, so repeated scans of the same kind add up, while the
                // snapshot below is replaced each time.
                statistics.MR.NEW_NumDestinationItemsPost += cumulativeNumberOfItems;
                // Math.Min keeps the length within the builder so ToString does not go out of
                // range when the trace is shorter than MaxSOAPStringBytes; the limit is applied as
                // a count of characters.
                statistics.MR.SNAPSHOT_DestinationMailboxPost = sbCumulativeTrace.ToString(0, Math.Min(sbCumulativeTrace.Length, BravoTro.MigrationAssistant.Common.Constants.AppSettings.MaxSOAPStringBytes));
            }
            else
            {
                int cumulativeNumberOfItems = 0;
                ScanDestinationFolder(configuration, topFolder, statistics, sbCumulativeTrace, ref cumulativeNumberOfItems);
                statistics.MR.NEW_NumDestinationItemsPre += cumulativeNumberOfItems;
                statistics.MR.SNAPSHOT_DestinationMailboxPre = sbCumulativeTrace.ToString(0, Math.Min(sbCumulativeTrace.Length, BravoTro.MigrationAssistant.Common.Constants.AppSettings.MaxSOAPStringBytes));
            }
        }
        /// <summary>
        /// Applies the same scope rule as the source scan but adds raw item counts into the
        /// caller's ref counter, with no date filters and no per-type statistics.
        /// </summary>
        public void ScanDestinationFolder(Configuration configuration, RDOFolder topFolder, ClientMigrationStatistics statistics, StringBuilder sbCumulativeTrace, ref int cumulativeNumberOfItems)
        {
            foreach (RDOFolder folder in topFolder.Folders)
            {
                // The name is read before the try block so the catch can log it without touching
                // the folder again.
                string folderName = folder.Name;
                string folderType;
                if (FolderInAllowedScope(configuration, folder, out folderType))
                {

                    try
                    {
                        int numberOfItemsInFolder;
                        numberOfItemsInFolder = folder.Items.Count;
                        // The counter is increased before the recursion, so the total includes
                        // this folder even if the trace line below is never written.
                        cumulativeNumberOfItems += numberOfItemsInFolder;

                        ScanDestinationFolder(configuration, folder, statistics, sbCumulativeTrace, ref cumulativeNumberOfItems);
                        // Unlike the source scan, the trace line is written only on success, after
                        // all the subfolder lines.
                        sbCumulativeTrace.AppendLine(string.Format("{0} {1}", folder.Name, numberOfItemsInFolder));
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and recorded per folder, and the loop continues with
                        // the sibling folders.
                        string logMessage = string.Format("Error scanning dest sourceFolder {0} but continuing with remaining folders.", folderName);

                        ClientAppLogging.Log(logMessage, ex, TraceEventType.Error, (int)LogEvents.DestScanFilteredFoldersException);
                        statistics.RecordError(ex.Message, logMessage);
                    }
                }
                else
                {
                    ClientAppLogging.Log("Destination Folder " + folderName + " not included in the specified scopes - not counting.", TraceEventType.Verbose, 0);
                }
            }
        }

        /// <summary>
        /// Sorts the given list of source folders and describes an order in which to migrate 
        /// the folders.
        /// Contacts go first because they get cached locally and if you have a shared mailbox
        /// and it shows contacts before that it will crash Outlook badly.
        /// Next on the list is calendar because having the cache available from contacts makes
        /// many of the contact-related migration items less problematic.
        /// Notes are encouraged before tasks and journals because we noticed in our extensive
        /// testing that this is the most efficient way to avoid MAPI drama.
        /// Email is encouraged after items which are fast to migrate and small in 
        /// number to reduce the time that users will wait for their mail to show up in the target
        /// cloud mailbox.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="defaultOrder"></param>
        /// <returns></returns>
        public List<RDOFolder> SortFolderMigrationOrder(Configuration configuration, List<RDOFolder> defaultOrder)
        {
            // Builds a new list, so defaultOrder is not changed.
            List<RDOFolder> resultOrder = new List<RDOFolder>();
            // this lets us re-sort in-place so that we don't lose track of things after a remove operation
            List<string> sortBy = new List<string>();
            // sortBy holds each folder's type at the same index as in defaultOrder, so an index
            // found in sortBy points to the matching folder.
            foreach (RDOFolder folder in defaultOrder)
            {
                string folderType = "";
                // The scope result is ignored: every folder is ordered by its type, whether or not
                // it is in scope.
                FolderInAllowedScope(configuration, folder, out folderType);
                sortBy.Add(folderType);
            }

            // Each loop takes the first remaining index of one type and adds that folder, until
            // none is left, so folders of the same type keep their original order; types [Mail,
            // Contacts, Calendar, Contacts] give the folder order 1, 3, 2, 0.
            while (true)
            {
                int i = sortBy.IndexOf("Contacts");
                if (i >= 0)
                {
                    resultOrder.Add(defaultOrder[i]);
                    // The slot is blanked rather than removed so the indices stay aligned with
                    // defaultOrder and IndexOf moves on to the next match.
                    sortBy[i] = string.Empty;
                }
                else
                {
                    break;
                }
            }

            while (true)
            {
                int i = sortBy.IndexOf("Calendar");
                if (i >= 0)
                {
                    resultOrder.Add(defaultOrder[i]);
                    sortBy[i] = string.Empty;
                }
                else
                {
                    break;
                }
            }

            while (true)
            {
                int i = sortBy.IndexOf("Notes");
                if (i >= 0)
                {
                    resultOrder.Add(defaultOrder[i]);
                    sortBy[i] = string.Empty;
                }
                else
                {
                    break;
                }
            }

            while (true)
            {
                int i = sortBy.IndexOf("Tasks");
                if (i >= 0)
                {
                    resultOrder.Add(defaultOrder[i]);
                    sortBy[i] = string.Empty;
                }
                else
                {
                    break;
                }
            }

            while (true)
            {
                int i = sortBy.IndexOf("Journal Items");
                if (i >= 0)
                {
                    resultOrder.Add(defaultOrder[i]);
                    sortBy[i] = string.Empty;
                }
                else
                {
                    break;
                }
            }

            // Mail comes after contacts, calendar, notes, tasks and journal items, followed by
            // sent and then deleted items.
            while (true)
            {
                int i = sortBy.IndexOf("Mail");
                if (i >= 0)
                {
                    resultOrder.Add(defaultOrder[i]);
                    sortBy[i] = string.Empty;
                }
                else
                {
                    break;
                }
            }

            while (true)
            {
                int i = sortBy.IndexOf("Sent Items");
                if (i >= 0)
                {
                    resultOrder.Add(defaultOrder[i]);
                    sortBy[i] = string.Empty;
                }
                else
                {
                    break;
                }
            }

            while (true)
            {
                int i = sortBy.IndexOf("Deleted Items");
                if (i >= 0)
                {
                    resultOrder.Add(defaultOrder[i]);
                    sortBy[i] = string.Empty;
                }
                else
                {
                    break;
                }
            }

            // Folders of any other type are added last, in their original order; a folder whose
            // type is null or empty is skipped here and so does not appear in the result.
            for (int i = 0; i < sortBy.Count; i++)
            {
                if (!string.IsNullOrEmpty(sortBy[i]))
                {
                    resultOrder.Add(defaultOrder[i]);
                    sortBy[i] = string.Empty;
                }
            }

            // Holds each folder of defaultOrder at most once, except those whose type is null or
            // empty.
            return resultOrder;
        }
    }
}
