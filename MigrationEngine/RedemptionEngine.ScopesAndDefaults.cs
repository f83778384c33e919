/*
 * Sorts Redemption mailbox folders into named scope types, checks them against the configured
 * scopes, and adds migrated item counts to the matching statistics fields. It also writes status
 * entries for scope keys into the detailed results, makes a ProfMan profile the Outlook default,
 * and sends diagnostic issue reports. FindSpecialFolders stores the Deleted Items and Sent Items
 * entry IDs in shared fields, and FolderInAllowedScope reads those fields. So FindSpecialFolders
 * must run against the session before folders are classified, or those two folders are treated as
 * ordinary Mail. The type strings that FolderInAllowedScope produces are the ones CountFolderItems
 * and the scope lists compare against.
 */
using GALLANIX.Common.Types;
using GALLANIX.RALDEZO.Common;
using Domain.Model;
using Microsoft.Win32;
using ProfMan;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region Private Methods
        /// <summary>
        /// Adds one folder's migrated items to the statistics bucket chosen by sFolderType. The
        /// type string is expected to come from FolderInAllowedScope. "Calendar", "Contacts",
        /// "Tasks" and "Notes" have their own counters. Every other value, including "Mail",
        /// "Deleted Items", "Sent Items", "Sync Issues" and "Unknown", is added to the message
        /// counter. For example, "Tasks" with 5 migrated items adds 5 to NumberOfTasksCreated. The
        /// item count is returned even when GetFolderCounts reports false, but in that case nothing
        /// is added to the statistics.
        /// </summary>
        private int CountFolderItems(ClientMigrationStatistics statistics, Redemption.RDOFolder folder, string sFolderType, ref int folderCount)
        {
            int migratedItems = 0;
            // GetFolderCounts fills migratedItems and receives folderCount by ref. Its boolean
            // result decides whether this folder is counted and its items recorded at all.
            if (GetFolderCounts(folder, ref folderCount, ref migratedItems))
            {
                // The folder itself is counted here, but only after GetFolderCounts reports
                // success.
                folderCount++;
                if (sFolderType == "Calendar")
                {
                    statistics.NumberOfAppointmentsCreated += migratedItems;
                }
                else if (sFolderType == "Contacts")
                {
                    statistics.NumberOfContactsCreated += migratedItems;
                }
                else if (sFolderType == "Tasks")
                {
                    statistics.NumberOfTasksCreated += migratedItems;
                }
                else if (sFolderType == "Notes")
                {
                    statistics.NumberOfNotesCreated += migratedItems;
                }
                else
                {
                    statistics.NumberOfMessagesCreated += migratedItems;
                }
            }
            return migratedItems;
        }

        /// <summary>
        /// Scans the collection in enumeration order and returns the first folder whose name
        /// matches without regard to case, or null if none matches. A request for "CALENDAR" also
        /// accepts any folder whose name starts with "CALENDAR". If such a prefix match comes
        /// earlier in the enumeration than an exact "Calendar" folder, the prefix match is the one
        /// returned.
        /// </summary>
        private static Redemption.RDOFolder FindFolder(Redemption.RDOFolders setOfFolders, string folderName)
        {
            RDOFolder folder = null;
            try
            {
                foreach (Redemption.RDOFolder f in setOfFolders)
                {
                    if (f.Name.Equals(folderName, StringComparison.InvariantCultureIgnoreCase) ||
                            (folderName.Equals("CALENDAR", StringComparison.InvariantCultureIgnoreCase) && f.Name.ToUpperInvariant().StartsWith("CALENDAR")))  //Calendar could be renamed i.e. "Calendar MRP"
                    {
                        folder = f;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception while enumerating is logged and null is returned. The caller cannot
                // tell this apart from "not found".
                ClientAppLogging.Log(string.Format("Exception in FindFolder '{0}'.", folderName), ex, TraceEventType.Error, 7575757);
            }
            return folder;
        }

        /// <summary>
        /// Returns the folder's DefaultMessageClass unchanged, keeping its original casing, but
        /// only when it is one of the eight accepted classes. Any other class, a null folder, or a
        /// failed read gives "" and a log entry, and nothing is thrown. For example, "IPM.Note" is
        /// returned as is, while "IPM.Document" is logged and turned into "".
        /// </summary>
        private static string SafeGetDefaultMessageClass(Redemption.RDOFolder folder)
        {
            string defaultMessageClass = "";

            if (folder != null)
            {
                try
                {
                    defaultMessageClass = folder.DefaultMessageClass;

                    // The comparison uses upper-invariant text, so "ipm.note" and "IPM.Note" both
                    // match. The value returned is still the original string.
                    switch (defaultMessageClass.ToUpperInvariant())
                    {
                        case "IPM.NOTE":
                        case "IPM.IMAP":
                        case "IPM.JOURNAL":
                        case "IPM.TASK":
                        case "IPM.APPOINTMENT":
                        case "IPM.CONTACT":
                        case "IPM.STICKYNOTE":
                        case "IPM.ACTIVITY":
                            //correct types
                            break;

                        default:
                            //ignore these
                            ClientAppLogging.Log(string.Format("Ignoring DefaultMessageClass: Mailbox folder {0} type is '{1}'", folder.Name, defaultMessageClass), TraceEventType.Error, 0);

                            defaultMessageClass = "";
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // This log line records the exception rather than reading DefaultMessageClass
                    // again.
                    ClientAppLogging.Log(string.Format("DefaultMessageClass: Mailbox folder {0} type could not be read", folder.Name), ex, TraceEventType.Error, 0);
                    defaultMessageClass = "";
                }
            }
            else
            {
                ClientAppLogging.Log(string.Format("DefaultMessageClass called with null folder"), TraceEventType.Error, 0);
            }

            return defaultMessageClass;
        }

        /// <summary>
        /// Maps a folder's DefaultMessageClass to a Redemption default-folder enum. The result
        /// starts as olFolderInbox, so a null folder, a failed read or an unrecognised class all
        /// give the Inbox. For example, "IPM.Appointment" maps to olFolderCalendar. Both
        /// "IPM.Journal" and "IPM.Activity" map to olFolderJournal.
        /// </summary>
        private static Redemption.rdoDefaultFolders SafeGetDefaultFolderEnum(Redemption.RDOFolder folder)
        {
            rdoDefaultFolders fDefaultFolder = rdoDefaultFolders.olFolderInbox;

            if (folder != null)
            {
                try
                {
                    var defaultMessageClass = folder.DefaultMessageClass;

                    switch (defaultMessageClass.ToUpperInvariant())
                    {
                        case "IPM.NOTE":
                            fDefaultFolder = rdoDefaultFolders.olFolderInbox;
                            break;

                        case "IPM.JOURNAL":
                            fDefaultFolder = rdoDefaultFolders.olFolderJournal;
                            break;

                        case "IPM.TASK":
                            fDefaultFolder = rdoDefaultFolders.olFolderTasks;
                            break;

                        case "IPM.APPOINTMENT":
                            fDefaultFolder = rdoDefaultFolders.olFolderCalendar;
                            break;

                        case "IPM.CONTACT":
                            fDefaultFolder = rdoDefaultFolders.olFolderContacts;
                            break;

                        case "IPM.STICKYNOTE":
                            fDefaultFolder = rdoDefaultFolders.olFolderNotes;
                            break;

                        case "IPM.ACTIVITY":
                            fDefaultFolder = rdoDefaultFolders.olFolderJournal;
                            break;

                        // These named classes go through the same path as unknown ones: they are
                        // logged and keep the Inbox default. IPM.IMAP is accepted by
                        // SafeGetDefaultMessageClass but is treated as Mail here.
                        case "IPM.DOCUMENT":
                        case "IPM.IMAP":
                        case "IPM.DISTLIST":
                        default:
                            ClientAppLogging.Log(string.Format("Mailbox folder {0} defaultMessageClass is '{1}' and will be treated at Mail", folder.Name, defaultMessageClass), TraceEventType.Error, 0);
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

            return fDefaultFolder;
        }

        /// <summary>
        /// Works out the scope type string for a folder and returns true only when
        /// configuration.Scopes contains exactly that string. sFolderType is always assigned. It
        /// stays "Unknown" when the message class is unrecognised or cannot be read, so such
        /// folders are only in scope if "Unknown" itself is listed. Journal and activity folders
        /// are given the "Tasks" type, so they follow the Tasks scope and the Tasks statistic.
        /// </summary>
        private bool FolderInAllowedScope(Configuration configuration, Redemption.RDOFolder folder, out string sFolderType)
        {

            sFolderType = "Unknown";
            string sName = folder.Name;
            // A null or empty name is replaced on the folder object itself. Later log lines and
            // the Sync Issues name check then have a non-empty name to work with.
            if (sName == null)   //Can be null for Shared folders with Hidden attribute
            {
                ClientAppLogging.Log(string.Format("Mailbox folder name is null. Type is '{0}'", folder.DefaultMessageClass), TraceEventType.Error, 0);
                folder.Name = "<source folder name read error>";
            }
            else if (sName == string.Empty)
            {
                ClientAppLogging.Log(string.Format("Mailbox folder name is empty. Type is '{0}'", folder.DefaultMessageClass), TraceEventType.Error, 0);
                folder.Name = "<source folder name was blank>";
            }

            if (folder != null)
            {
                try
                {
                    // The class is lowercased with the invariant culture, so any casing of the
                    // class matches these lowercase labels.
                    switch (folder.DefaultMessageClass.ToLowerInvariant())
                    {
                        case "ipm.note":
                        case "ipm.imap":
                            // Deleted Items and Sent Items are recognised by EntryID against the
                            // cached fields, not by name, so renamed or localised copies are still
                            // found. If FindSpecialFolders could not read the IDs, the fields hold
                            // its "-1" placeholder.
                            if (folder.EntryID.Equals(DeletedFolderID))
                            {
                                sFolderType = "Deleted Items";
                            }
                            else if (folder.EntryID.Equals(SentFolderID))
                            {
                                sFolderType = "Sent Items";
                            }
                            else if (folder.Name.Equals("SYNC ISSUES", StringComparison.InvariantCultureIgnoreCase) || folder.Name.Equals(Resources.FolderName_SyncIssues, StringComparison.InvariantCultureIgnoreCase))
                            {
                                sFolderType = "Sync Issues";
                            }
                            else
                            {
                                sFolderType = "Mail";
                            }
                            break;

                        case "ipm.activity":
                        case "ipm.journal":
                        case "ipm.task":
                            sFolderType = "Tasks";
                            break;

                        case "ipm.appointment":
                            sFolderType = "Calendar";
                            break;

                        case "ipm.stickynote":
                            sFolderType = "Notes";
                            break;

                        case "ipm.contact":
                            sFolderType = "Contacts";
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log(string.Format("Exception on Mailbox folder '{0}'. Type could not be read", folder.Name), ex, TraceEventType.Error, 0);
                }

                // The type string must match a scope name exactly, for example "Deleted Items", so
                // these literals have to stay in step with the configured scope names.
                if (configuration.Scopes.Contains(sFolderType))
                {
                    return true;
                }
            }
            else
            {
                ClientAppLogging.Log(string.Format("FolderInAllowedScope called with null folder"), TraceEventType.Error, 0);
            }
            return false;
        }

        /// <summary>
        /// Categories are a setting, not a folder type, so they are in scope only through this
        /// literal key.
        /// </summary>
        private bool AreCategoriesInScope(Configuration configuration)
        {
            return configuration.Scopes.Contains("Categories");
        }

        /// <summary>
        /// Rules are in scope only when the literal key "Rules" is in configuration.Scopes.
        /// </summary>
        private bool AreRulesInScope(Configuration configuration)
        {
            return configuration.Scopes.Contains("Rules");
        }

        /// <summary>
        /// The decision on which keys count as data is passed to OutlookConstants, which is given
        /// the whole scope collection.
        /// </summary>
        private bool IsAnyDataInScope(Configuration configuration)
        {
            return OutlookConstants.IsAnyDataInScope(configuration.Scopes);
        }

        /// <summary>
        /// For each of the eight folder-data scopes present in the configuration, sets that key's
        /// status in the detailed results to newSetting. Keys that are not in scope are left alone.
        /// </summary>
        private void UpdateResultForDataItemsInScope(Configuration configuration, DetailedResults detailedMigrationResults, string newSetting)
        {
            if (configuration.Scopes.Contains("Mail")) UpdateStatusInDetailedResults(detailedMigrationResults, "Mail", newSetting);
            if (configuration.Scopes.Contains("Deleted Items")) UpdateStatusInDetailedResults(detailedMigrationResults, "Deleted Items", newSetting);
            if (configuration.Scopes.Contains("Sent Items")) UpdateStatusInDetailedResults(detailedMigrationResults, "Sent Items", newSetting);
            if (configuration.Scopes.Contains("Contacts")) UpdateStatusInDetailedResults(detailedMigrationResults, "Contacts", newSetting);
            if (configuration.Scopes.Contains("Calendar")) UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar", newSetting);
            if (configuration.Scopes.Contains("Journal Items")) UpdateStatusInDetailedResults(detailedMigrationResults, "Journal Items", newSetting);
            if (configuration.Scopes.Contains("Tasks")) UpdateStatusInDetailedResults(detailedMigrationResults, "Tasks", newSetting);
            if (configuration.Scopes.Contains("Notes")) UpdateStatusInDetailedResults(detailedMigrationResults, "Notes", newSetting);
        }

        /// <summary>
        /// Has the same body as UpdateResultForDataItemsInScope. Both go through
        /// UpdateStatusInDetailedResults for the eight data keys.
        /// </summary>
        private void AddResultForDataItemsInScope(Configuration configuration, DetailedResults detailedMigrationResults, string newSetting)
        {
            if (configuration.Scopes.Contains("Mail")) UpdateStatusInDetailedResults(detailedMigrationResults, "Mail", newSetting);
            if (configuration.Scopes.Contains("Deleted Items")) UpdateStatusInDetailedResults(detailedMigrationResults, "Deleted Items", newSetting);
            if (configuration.Scopes.Contains("Sent Items")) UpdateStatusInDetailedResults(detailedMigrationResults, "Sent Items", newSetting);
            if (configuration.Scopes.Contains("Contacts")) UpdateStatusInDetailedResults(detailedMigrationResults, "Contacts", newSetting);
            if (configuration.Scopes.Contains("Calendar")) UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar", newSetting);
            if (configuration.Scopes.Contains("Journal Items")) UpdateStatusInDetailedResults(detailedMigrationResults, "Journal Items", newSetting);
            if (configuration.Scopes.Contains("Tasks")) UpdateStatusInDetailedResults(detailedMigrationResults, "Tasks", newSetting);
            if (configuration.Scopes.Contains("Notes")) UpdateStatusInDetailedResults(detailedMigrationResults, "Notes", newSetting);
        }

        /// <summary>
        /// Does the same for the ten settings scopes, such as PST Files, Rules and Signature
        /// Settings. Keys that are not configured are not touched.
        /// </summary>
        private void AddResultForSettingItemsInScope(Configuration configuration, DetailedResults detailedMigrationResults, string newSetting)
        {
            if (configuration.Scopes.Contains("PST Files")) UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", newSetting);
            if (configuration.Scopes.Contains("AutoComplete Data")) UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", newSetting);
            if (configuration.Scopes.Contains("Calendar Options")) UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", newSetting);
            if (configuration.Scopes.Contains("Categories")) UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", newSetting);
            if (configuration.Scopes.Contains("Junk-Mail Options")) UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", newSetting);
            if (configuration.Scopes.Contains("Out Of Office Settings")) UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", newSetting);
            if (configuration.Scopes.Contains("Quick Steps")) UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", newSetting);
            if (configuration.Scopes.Contains("Rules")) UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", newSetting);
            if (configuration.Scopes.Contains("Shared Mailboxes")) UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", newSetting);
            if (configuration.Scopes.Contains("Signature Settings")) UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", newSetting);
        }

        /// <summary>
        /// Marks every configured data and settings key, plus "Switch Profile", as Failed, but only
        /// where the results do not already hold that key. Statuses already recorded therefore
        /// survive. For example, with scopes {Mail, Rules} and Mail already reported, only Rules
        /// gets the Failed entry.
        /// </summary>
        private void AddFailedResultForItemsInScopeNotCompleted(Configuration configuration, DetailedResults detailedMigrationResults)
        {
            string newSetting = WebServiceConstants.Actions.ActionStatus.Failed;

            if (configuration.Scopes.Contains("Switch Profile")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Switch Profile", newSetting);
            if (configuration.Scopes.Contains("Mail")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Mail", newSetting);
            if (configuration.Scopes.Contains("Deleted Items")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Deleted Items", newSetting);
            if (configuration.Scopes.Contains("Sent Items")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Sent Items", newSetting);
            if (configuration.Scopes.Contains("Contacts")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Contacts", newSetting);
            if (configuration.Scopes.Contains("Calendar")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar", newSetting);
            if (configuration.Scopes.Contains("Journal Items")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Journal Items", newSetting);
            if (configuration.Scopes.Contains("Tasks")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Tasks", newSetting);
            if (configuration.Scopes.Contains("Notes")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Notes", newSetting);

            if (configuration.Scopes.Contains("PST Files")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "PST Files", newSetting);
            if (configuration.Scopes.Contains("AutoComplete Data")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "AutoComplete Data", newSetting);
            if (configuration.Scopes.Contains("Calendar Options")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar Options", newSetting);
            if (configuration.Scopes.Contains("Categories")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Categories", newSetting);
            if (configuration.Scopes.Contains("Junk-Mail Options")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Junk-Mail Options", newSetting);
            if (configuration.Scopes.Contains("Out Of Office Settings")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Out Of Office Settings", newSetting);
            if (configuration.Scopes.Contains("Quick Steps")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Quick Steps", newSetting);
            if (configuration.Scopes.Contains("Rules")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Rules", newSetting);
            if (configuration.Scopes.Contains("Shared Mailboxes")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Shared Mailboxes", newSetting);
            if (configuration.Scopes.Contains("Signature Settings")) AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Signature Settings", newSetting);
        }

        /// <summary>
        /// Adds a Failed status for all 19 known keys, whatever the configuration says. Each key
        /// already present in the results keeps its existing status. Because no Configuration is
        /// read, this can be used when the scopes are not available.
        /// </summary>
        private void AddFailedResultForAllScopes(DetailedResults detailedMigrationResults)
        {
            string newSetting = WebServiceConstants.Actions.ActionStatus.Failed;

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Switch Profile", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Mail", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Deleted Items", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Sent Items", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Contacts", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Journal Items", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Tasks", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Notes", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "PST Files", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "AutoComplete Data", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar Options", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Categories", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Junk-Mail Options", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Out Of Office Settings", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Quick Steps", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Rules", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Shared Mailboxes", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Signature Settings", newSetting);
        }

        /// <summary>
        /// Caches the entry IDs of the session's Deleted Items and Sent Items folders for
        /// FolderInAllowedScope. Both IDs are first reset to "-1", so values from an earlier call
        /// are never reused. Any exception is swallowed without logging.
        /// </summary>
        public void FindSpecialFolders(Redemption.RDOSession session)
        {
            DeletedFolderID = "-1";
            SentFolderID = "-1";
            try
            {
                // Retrieve the special folder(s) to not exclude
                DeletedFolderID = session.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderDeletedItems).EntryID;
                // If the Deleted Items lookup throws, this line never runs, so the Sent Items ID
                // stays "-1" as well.
                SentFolderID = session.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderSentMail).EntryID;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns the store's default Inbox, or null after logging when Redemption throws. Callers
        /// must check for null.
        /// </summary>
        private Redemption.RDOFolder GetDefaultInboxFolder(Redemption.RDOStore store)
        {
            Redemption.RDOFolder newFolder = null;
            try
            {
                newFolder = store.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderInbox);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Unable to retrieve default inbox folder.", ex, TraceEventType.Error, 2000433);
            }
            return newFolder;
        }

        /// <summary>
        /// Looks up Deleted Items through the session's default store rather than a given store.
        /// Failures are logged and give null.
        /// </summary>
        private Redemption.RDOFolder GetDeletedItemsFolder(Redemption.RDOSession session)
        {
            Redemption.RDOFolder newFolder = null;
            try
            {
                newFolder = session.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderDeletedItems);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Unable to retrieve default deletedItems folder.", ex, TraceEventType.Error, 2000433);
            }
            return newFolder;
        }
        #endregion

        /// <summary>
        /// Finds the named profile and makes it the default, reporting progress at step 0 and then
        /// step 1 on success. If there are no profiles, the name is not found, or
        /// MakeProfileDefault returns false, the method builds a diagnostic text and sends it as an
        /// issue report. It then reports step -1 and returns false. The reason value comes from
        /// FindProfileByName when the lookup fails, otherwise from MakeProfileDefault.
        /// </summary>
        public bool MakeProfileDefaultByName(string newDefaultProfileName, ref string reason, ref bool wasAlreadyDefault)
        {
            UpdateProgress(Resources.UpdateProgress_Switch_Outlook_To_Office_365, 0, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);

            var sb = new StringBuilder();
            var Profs = GetProfManProfiles();
            if (Profs != null && Profs.Count > 0)
            {
                var Prof = FindProfileByName(Profs, newDefaultProfileName, out reason);
                if (Prof == null)
                {
                    // When the name is not found, the existing profiles are listed so the report
                    // shows which names were available.
                    sb.AppendLine();
                    AppendListOfProfiles(Profs, sb);
                }
                else
                {
                    if (MakeProfileDefault(Prof, newDefaultProfileName, ref reason, ref wasAlreadyDefault))
                    {
                        UpdateProgress(Resources.UpdateProgress_About_to_switch_Outlook_default_to_new_Office_365_Profile, 1, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        return true;
                    }
                }
            }
            else
            {
                sb.AppendLine($"GetProfManProfiles returned no profiles");
            }
            // These lines are added on every failure path, after any profile list. When the
            // profile was found but could not be made default, they are the only content besides
            // the header.
            sb.AppendLine("The version of Outlook may have been upgraded or the profile was deleted after being created.");
            sb.AppendLine(OfficeHelper.GetListOfDeletedProfiles());

            string sIssueSummary = "The target profile '" + newDefaultProfileName + "' was not set as default";
            var report = new BravoTro.MigrationAssistant.WebServiceObjects.IssueReport(sIssueSummary, true);
            report.AddIssue(sb.ToString(), InterventionLevelEnum.none);
            _clientOperations.SendIssueReport(report);

            // Step -1 is reported on failure, as opposed to 0 at the start and 1 on success.
            UpdateProgress(Resources.UpdateProgress_About_to_switch_Outlook_default_to_new_Office_365_Profile, -1, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);

            return false;
        }

        /// <summary>
        /// Sets a ProfMan profile as the default and returns whether it ended up default. reason
        /// and wasAlreadyDefault are reset first, so a null profile returns false with an empty
        /// reason. If the profile is already default, nothing is written and wasAlreadyDefault
        /// becomes true. Any exception leaves the result false and puts a message into reason.
        /// </summary>
        public bool MakeProfileDefault(ProfMan.Profile newDefaultProfile, string newDefaultProfileName, ref string reason, ref bool wasAlreadyDefault)
        {
            bool result = false;

            wasAlreadyDefault = false;
            reason = "";
            try
            {
                StringBuilder sb = new StringBuilder();
                if (newDefaultProfile != null)
                {
                    var isDefault = SafeIsProfileDefault(newDefaultProfile);
                    // SafeIsProfileDefault returns null when the flag cannot be read. Comparing
                    // with true treats null as "not default", so the write is still attempted.
                    if (isDefault == true)
                    {
                        result = true;
                        wasAlreadyDefault = true;
                        sb.AppendLine($"Profile is already default: '{newDefaultProfileName}'");
                    }
                    else
                    {
                        ClientAppLogging.Log($"Set Profile with Name '{newDefaultProfileName}' as the default profile.", TraceEventType.Verbose, 0);
                        // Setting Default is the only change made to the profile. It is also the
                        // step most likely to throw, which is handled by the catch below.
                        newDefaultProfile.Default = true;
                        sb.AppendLine($"Profile is now default: '{newDefaultProfileName}'");
                        result = true;
                    }

                    reason = sb.ToString();
                    ClientAppLogging.Log(reason, TraceEventType.Information, 0);
                }
            }
            catch (Exception ex)
            {
                // A message containing "COMException" is replaced by that single word in reason.
                // Any other message is copied into reason in full. The full exception is still
                // logged either way.
                if (ex.Message.Contains("COMException"))
                {
                    reason = $"Exception attempting to make profile '{newDefaultProfileName}' default due to {"COMException"}";
                }
                else
                {
                    reason = $"Exception attempting to make profile '{newDefaultProfileName}' default due to {ex.Message}";
                }
                ClientAppLogging.Log(reason, ex, TraceEventType.Error, 2000438);
            }
            return result;
        }

        /// <summary>
        /// Reads the profile's Default flag as a nullable value: true or false when the read works,
        /// null after logging when it throws.
        /// </summary>
        private static bool? SafeIsProfileDefault(ProfMan.Profile profile)
        {
            try
            {
                return profile.Default;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception attempting to get default value from profile '{0}'", profile.Name), ex, TraceEventType.Error, 7575757);
                return null;
            }
        }

        /// <summary>
        /// Collects a snapshot of the mail setup: existing profiles with their settings,
        /// Autodiscover file information, a blank separator, then the Autodiscover registry values.
        /// The snapshot is logged at verbose level and sent as an issue report with no intervention
        /// level. The method returns true after sending.
        /// </summary>
        public bool GetEmailConfigurationReport()
        {
            var sbBefore = new StringBuilder();
            // The null arguments mean no particular profile or server value is checked. The
            // profiles are only listed, with their settings included.
            AppendListOfExistingProfiles(sbBefore, true, null, null);
            OutlookFileManagement.CaptureAutodiscoverFileInfo(ref sbBefore);
            sbBefore.AppendLine();
            OfficeHelper.GetAutodiscoverRegistrySettings(ref sbBefore);

            ClientAppLogging.Log(sbBefore.ToString(), TraceEventType.Verbose, 0);
            var report = new IssueReport("Email Configuration Report", false);
            report.AddIssue(sbBefore.ToString(), InterventionLevelEnum.none);
            report.interventionLevel = InterventionLevelEnum.none;
            _clientOperations.SendIssueReport(report);

            return true;
        }

        /// <summary>
        /// Gets the current ProfMan profiles and hands them to AppendListOfProfiles with the same
        /// options. That helper's result is returned unchanged.
        /// </summary>
        public bool AppendListOfExistingProfiles(StringBuilder sb, bool includeSettings = false, string profileNameToVerify = null, string serverValueToVerify = null)
        {
            var Profs = GetProfManProfiles();

            var result = AppendListOfProfiles(Profs, sb, includeSettings, profileNameToVerify, serverValueToVerify);
            return result;
        }
    }
}
