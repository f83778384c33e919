/*
 * Walks Redemption folder trees to count and size mailbox content, and orders top-level folders
 * for migration. ScanSourceFolder recurses depth-first through in-scope source folders. It adds
 * sizes and per-type raw and date-filtered item counts to the shared statistics object, and writes
 * one name-and-count line per folder to the caller's trace builder. ScanDestinationMailbox drives
 * ScanDestinationFolder, which makes the same walk over the destination with plain counts and
 * stores the total and a length-capped trace as the pre- or post-migration snapshot.
 * SortFolderMigrationOrder reorders a folder list by the scope name FolderInAllowedScope reports
 * for each folder.
 */
namespace MigrationEngine
{
    using GALLANIX.Common.Types;
    using Domain;
    using global::Domain.Model;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using BravoTro.MigrationAssistant.Helpers.Logging;
    using BravoTro.MigrationAssistant.WebServiceObjects;
    using BravoTro.MigrationAssistant.Common;
    using BravoTro.MigrationAssistant.Common.Constants;
    using Common;

    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region Helper methods

        /// <summary>
        /// Sizes and counts the children of topFolder and their descendants, not topFolder itself,
        /// and returns the summed size. A child that fails FolderInAllowedScope is skipped along
        /// with its whole subtree, because the recursive call sits inside the in-scope branch.
        /// Statistics are mutated in place, so calling this twice on the same tree doubles every
        /// counter.
        /// </summary>
        private double ScanSourceFolder(Configuration configuration, Redemption.RDOFolder topFolder, ClientMigrationStatistics statistics, StringBuilder sbCumulativeTrace)
        {
            double totalSize = 0;
            Redemption.RDOFolders folders = topFolder.Folders;
            foreach (Redemption.RDOFolder sourceFolder in folders)
            {
                string folderType;
                if (FolderInAllowedScope(configuration, sourceFolder, out folderType))
                {
                    double folderSize = CalculateFolderSize(sourceFolder, true);
                    // Size is added before the counting try block, so it stays in the total even
                    // when counting this folder later throws.
                    totalSize += folderSize;
                    statistics.MR.NEW_NumSourceFolders++;
                    Redemption.RDOItems foldItems = sourceFolder.Items;
                    var sourceCount = foldItems.Count;
                    var filteredCount = sourceCount;
                    // just a hack - start with thinking that there's the same number of item to migrate as there are in the folder
                    try
                    {
                        // The scope name reported by FolderInAllowedScope picks the counters. The
                        // Unfiltered counters always get the raw Items.Count. The filtered
                        // counters and MR.NEW_NumSourceItems get the Restrict count only when the
                        // matching threshold is configured, and the raw count otherwise.
                        switch (folderType)
                        {
                            case "Mail":
                                statistics.UnfilteredItemsInSource += sourceCount;
                                statistics.UnfilteredMessagesInSource += sourceCount;
                                // force a mapi table load and set the columns. Optimization for reads for different code paths. Hopefully just a network call.
                                foldItems.MAPITable.Columns = "To, Body, EntryID, ReceivedTime";

                                if (configuration.HistoricMailDateThreshold.HasValue)
                                {
                                    // clip by date for email and mail items in Mail, Sent and Deleted
                                    DateTime filterDate = configuration.HistoricMailDateThreshold.Value;
                                    // The custom format yields a four-digit year, two-digit month
                                    // and two-digit day joined by literal hyphens inside single
                                    // quotes, so only items received strictly after that day are
                                    // counted.
                                    string restriction = string.Format("[ReceivedTime] > '{0:yyyy'-'MM'-'dd}'", filterDate);
                                    Redemption.RDOItems filtedritems = foldItems.Restrict(restriction);
                                    // Restrict returns a separate filtered collection; only its
                                    // Count is used, and foldItems itself is left unchanged.
                                    filteredCount = filtedritems.Count;
                                }
                                statistics.NumberOfMessagesInSource += filteredCount;
                                statistics.MR.NEW_NumSourceItems += filteredCount;
                                break;

                            case "Calendar":
                                statistics.UnfilteredAppointmentsInSource += sourceCount;
                                statistics.UnfilteredItemsInSource += sourceCount;
                                foldItems.MAPITable.Columns = "To, Body, EntryID, Start, End, IsRecurring, Subject";

                                if (configuration.HistoricAppointmentDateThreshold.HasValue)
                                {
                                    // clip by date for calendar items
                                    DateTime filterDate = configuration.HistoricAppointmentDateThreshold.Value;
                                    // Appointments ending after the threshold are kept, and
                                    // recurring appointments are kept whatever their end. A
                                    // recurring series that ended long ago therefore still counts.
                                    string restriction = string.Format("[End] > '{0:yyyy'-'MM'-'dd}' OR [IsRecurring] = 'True'", filterDate);
                                    Redemption.RDOItems filtedritems = foldItems.Restrict(restriction);
                                    filteredCount = filtedritems.Count;
                                }
                                statistics.NumberOfAppointmentsInSource += filteredCount;
                                statistics.MR.NEW_NumSourceItems += filteredCount;
                                break;

                            case "Tasks":
                            // Journal items share the task columns and are added to the task
                            // counters, not to counters of their own.
                            case "Journal Items":
                                statistics.UnfilteredTasksInSource += sourceCount;
                                statistics.UnfilteredItemsInSource += sourceCount;
                                foldItems.MAPITable.Columns = "To, Body, EntryID, DueDate, Subject, Complete";

                                // Clip by date for tasks
                                if (configuration.HistoricAppointmentDateThreshold.HasValue)
                                {
                                    string restriction = "[Complete] = 'False'";
                                    Redemption.RDOItems filtedritems = foldItems.Restrict(restriction);
                                    filteredCount = filtedritems.Count;
                                }

                                statistics.NumberOfTasksInSource += filteredCount;
                                statistics.MR.NEW_NumSourceItems += filteredCount;
                                break;

                            case "Sent Items":
                            case "Deleted Items":
                                statistics.UnfilteredMessagesInSource += sourceCount;
                                statistics.UnfilteredItemsInSource += sourceCount;
                                // force a mapi table load and set the columns. Optimization for reads for different code paths. Hopefully just a network call.
                                foldItems.MAPITable.Columns = "To, Body, EntryID, LastModificationTime";

                                if (configuration.HistoricMailDateThreshold.HasValue)
                                {
                                    // clip by date for email and mail items in Mail, Sent and Deleted
                                    DateTime filterDate = configuration.HistoricMailDateThreshold.Value;                               
                                    // Sent and deleted items are clipped by last modification time
                                    // rather than received time, against the same mail threshold.
                                    string restriction = string.Format("[LastModificationTime] > '{0:yyyy'-'MM'-'dd}'", filterDate);
                                    Redemption.RDOItems filtedritems = foldItems.Restrict(restriction);
                                    filteredCount = filtedritems.Count;
                                }

                                statistics.NumberOfMessagesInSource += filteredCount;
                                statistics.MR.NEW_NumSourceItems += filteredCount;
                                break;

                            // Contacts and notes have no date filter, so the raw count goes into
                            // both the unfiltered and filtered counters.
                            case "Contacts":
                                statistics.UnfilteredContactsInSource += sourceCount;
                                statistics.UnfilteredItemsInSource += sourceCount;
                                statistics.NumberOfContactsInSource += sourceCount;
                                statistics.MR.NEW_NumSourceItems += sourceCount;
                                break;
                            case "Notes":
                                statistics.UnfilteredNotesInSource += sourceCount;
                                statistics.UnfilteredItemsInSource += sourceCount;
                                statistics.NumberOfNotesInSource += sourceCount;
                                statistics.MR.NEW_NumSourceItems += sourceCount;
                                break;
                            // Any other scope name is counted as messages, unfiltered, without
                            // changing the MAPI table columns.
                            default:
                                statistics.NumberOfMessagesInSource += sourceCount;
                                statistics.UnfilteredMessagesInSource += sourceCount;
                                statistics.UnfilteredItemsInSource += sourceCount;
                                statistics.MR.NEW_NumSourceItems += sourceCount;
                                break;
                        }
                        // recurse thru the sourceFolder hierarchy
                        totalSize += ScanSourceFolder(configuration, sourceFolder, statistics, sbCumulativeTrace);
                    }
                    catch (Exception ex)
                    {
                        // An exception here skips the recursive call, so none of this folder's
                        // subfolders are sized, counted or traced. Counters already incremented
                        // before the throw are kept.
                        string message = string.Format("Error scanning source sourceFolder {0}.", sourceFolder.Name);
                        ClientAppLogging.Log(message, ex, TraceEventType.Error, 2000405);
                        // Recording the error and continuing lets the remaining sibling folders
                        // still be scanned.
                        statistics.RecordError(ex.Message, message);
                    }

                    // The trace line is appended after the recursive call, so subfolder lines
                    // precede their parent. For example, Inbox holding A gives "A 3" then "Inbox
                    // 10". After an error, the line still carries the raw count that filteredCount
                    // was seeded with.
                    sbCumulativeTrace.AppendLine(string.Format("{0} {1}", sourceFolder.Name, filteredCount));
                }
                else
                {
                    // An out-of-scope folder adds nothing to size, counters or trace, and neither
                    // does anything beneath it.
                    ClientAppLogging.Log("Source sourceFolder " + sourceFolder.Name + " not included in the specified scopes - not counting.", TraceEventType.Verbose);
                }
            }
            // The total includes every in-scope descendant through the recursive additions above.
            return totalSize;
        }

        // iterate over the entire destination mailbox and count the items
        // this is used to compare counts before and after migration
        private void ScanDestinationMailbox(Configuration configuration, Redemption.RDOFolder topFolder, ClientMigrationStatistics statistics, bool post)
        {
            StringBuilder sbCumulativeTrace = new StringBuilder();

            // Both branches run the same walk with a fresh counter. They differ only in which pair
            // of MR fields receives the result. The count is added with += while the snapshot
            // string is overwritten, so repeating a pre or post scan accumulates counts but keeps
            // only the latest trace.
            if (post)
            {
                int numberOfDestinationItems = 0;
                ScanDestinationFolder(configuration, topFolder, statistics, sbCumulativeTrace, ref numberOfDestinationItems);
                statistics.MR.NEW_NumDestinationItemsPost += numberOfDestinationItems;
                // Math.Min keeps Substring in range when the trace is shorter than the limit. A
                // 120-character trace with a limit of 1000 is kept whole, while a 5000-character
                // trace is cut to its first 1000 characters.
                statistics.MR.SNAPSHOT_DestinationMailboxPost = sbCumulativeTrace.ToString().Substring(0, Math.Min(sbCumulativeTrace.Length, AppSettings.MaxSOAPStringBytes));
            }
            else
            {
                int numberOfDestinationItems = 0;
                ScanDestinationFolder(configuration, topFolder, statistics, sbCumulativeTrace, ref numberOfDestinationItems);
                statistics.MR.NEW_NumDestinationItemsPre += numberOfDestinationItems;
                statistics.MR.SNAPSHOT_DestinationMailboxPre = sbCumulativeTrace.ToString().Substring(0, Math.Min(sbCumulativeTrace.Length, AppSettings.MaxSOAPStringBytes));
            }
        }

        /// <summary>
        /// Adds each in-scope folder's direct item count to cumulativeNumberOfItems. Because the
        /// counter is passed by ref through every recursion level, the caller sees the total for
        /// the whole tree. Unlike the source scan, no date restriction is applied and no sizes are
        /// computed.
        /// </summary>
        private void ScanDestinationFolder(Configuration configuration, Redemption.RDOFolder topFolder, ClientMigrationStatistics statistics, StringBuilder sbCumulativeTrace, ref int cumulativeNumberOfItems)
        {
            Redemption.RDOFolders rdoFolders = topFolder.Folders;
            foreach (Redemption.RDOFolder sourceFolder in rdoFolders)
            {
                var sourceFoldername = sourceFolder.Name;
                string folderType;
                if (FolderInAllowedScope(configuration, sourceFolder, out folderType))
                {
                    try
                    {
                        // force the map table load
                        Redemption.RDOItems foldItems = sourceFolder.Items;
                        var itemCount = foldItems.Count;
                        // Only this folder's direct items are added here; its descendants add
                        // their own counts through the recursive call.
                        cumulativeNumberOfItems += itemCount;

                        // recurse thru the sourceFolder hierarchy
                        ScanDestinationFolder(configuration, sourceFolder, statistics, sbCumulativeTrace, ref cumulativeNumberOfItems);

                        // Appended after recursion, so subfolder lines come first. If anything
                        // above throws, no line is written for this folder, although a count
                        // already added stays in the total.
                        sbCumulativeTrace.AppendLine(string.Format("{0} {1}", sourceFolder.Name, itemCount));
                    }
                    catch (Exception ex)
                    {
                        // The error is recorded rather than rethrown, so one unreadable folder
                        // does not stop the count of its siblings.
                        string message = string.Format("Error scanning dest sourceFolder {0} but continuing with remaining folders.", sourceFoldername);
                        ClientAppLogging.Log(message, ex, TraceEventType.Error, 2000406);
                        statistics.RecordError(ex.Message, message);
                    }
                }
                else
                {
                    ClientAppLogging.Log("Destination Folder " + sourceFoldername + " not included in the specified scopes - not counting.", TraceEventType.Verbose);
                }
            }
        }

        /// <summary>
        /// Builds a new list from defaultOrder: Contacts first, then Calendar, Notes, Tasks,
        /// Journal Items, Mail, Sent Items and Deleted Items, then all remaining folders in their
        /// original order. For example, defaultOrder [Inbox(Mail), Contacts, Other(custom scope),
        /// Tasks] becomes [Contacts, Tasks, Inbox, Other]. The input list is not modified.
        /// </summary>
        private List<Redemption.RDOFolder> SortFolderMigrationOrder(Configuration configuration, List<Redemption.RDOFolder> defaultOrder)
        {
            List<Redemption.RDOFolder> sortedFolders = new List<Redemption.RDOFolder>();
            //Start extracting the names of each folder according its corresponding Scope
            List<string> sortedFoldersScope = new List<string>();
            foreach (Redemption.RDOFolder def in defaultOrder)
            {
                string scopeInConfig = "";
                // The boolean result is ignored here; only the reported scope name decides where a
                // folder is placed. sortedFoldersScope stays index-aligned with defaultOrder.
                FolderInAllowedScope(configuration, def, out scopeInConfig);
                //Storing the scopes fooldNames into this List
                sortedFoldersScope.Add(scopeInConfig);
            }
            //Contacts
            while (true)
            {
                // IndexOf returns the first remaining match, so repeating the lookup until it
                // returns -1 collects every folder of this scope in original relative order.
                var contactsIndex = sortedFoldersScope.IndexOf("Contacts");
                if (contactsIndex >= 0)
                {
                    sortedFolders.Add(defaultOrder[contactsIndex]);
                    // Blanking the slot lets the next IndexOf find the following match, and stops
                    // the final loop from adding the same folder a second time.
                    sortedFoldersScope[contactsIndex] = string.Empty;
                }
                else
                {
                    break;
                }
            }
            // Calendar
            while (true)
            {
                var calIndex = sortedFoldersScope.IndexOf("Calendar");
                if (calIndex > 0)
                {
                    sortedFolders.Add(defaultOrder[calIndex]);
                    sortedFoldersScope[calIndex] = string.Empty;
                }
                else
                {
                    break;
                }
            }
            //Notes
            while (true)
            {
                var notesIndex = sortedFoldersScope.IndexOf("Notes");
                if (notesIndex >= 0)
                {
                    sortedFolders.Add(defaultOrder[notesIndex]);
                    sortedFoldersScope[notesIndex] = string.Empty;
                }
                else
                {
                    break;
                }
            }
            // Tasks
            while (true)
            {
                var tasksIndex = sortedFoldersScope.IndexOf("Tasks");
                if (tasksIndex>=0)
                {
                    sortedFolders.Add(defaultOrder[tasksIndex]);
                    sortedFoldersScope[tasksIndex] = string.Empty;
                }
                else
                {
                    break;
                }
            }
            //Journals
            while (true)
            {
                var journalsIndex = sortedFoldersScope.IndexOf("Journal Items");
                if (journalsIndex >= 0)
                {
                    sortedFolders.Add(defaultOrder[journalsIndex]);
                    sortedFoldersScope[journalsIndex] = string.Empty;
                }
                else
                {
                    break;
                }
            }
            // Migrate the inbox
            while (true)
            {
                // Mail-scoped folders go after all the contact, calendar, note, task and journal
                // folders.
                var mailIndex = sortedFoldersScope.IndexOf("Mail");
                if (mailIndex >= 0)
                {
                    sortedFolders.Add(defaultOrder[mailIndex]);
                    sortedFoldersScope[mailIndex] = string.Empty;
                }
                else
                {
                    break;
                }
            }
            // sent
            while (true)
            {
                var sentIndex = sortedFoldersScope.IndexOf("Sent Items");
                if (sentIndex > 0)
                {
                    sortedFolders.Add(defaultOrder[sentIndex]);
                    sortedFoldersScope[sentIndex] = string.Empty;
                }
                else
                {
                    break;
                }
            }
            // deleted
            while (true)
            {
                var deletedIndex = sortedFoldersScope.IndexOf("Deleted Items");
                if (deletedIndex > 0)
                {
                    sortedFolders.Add(defaultOrder[deletedIndex]);
                    sortedFoldersScope[deletedIndex] = string.Empty;
                }
                else
                {
                    break;
                }
            }
            // everything else
            for (int i = 0; i < sortedFoldersScope.Count; i++)
            {
                // Every slot still holding a scope name is appended in defaultOrder sequence. A
                // folder whose scope came back null or empty is never added, so the result can be
                // shorter than defaultOrder.
                if (!string.IsNullOrEmpty(sortedFoldersScope[i]))
                {
                    sortedFolders.Add(defaultOrder[i]);
                    sortedFoldersScope[i] = string.Empty;
                }
            }

            // Each folder appears at most once, because every placement blanks its scope slot.
            return sortedFolders;
        }
        #endregion
    }
}
