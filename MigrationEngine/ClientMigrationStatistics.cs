/*
 * Collects the counts, settings and per-item errors of one client migration and renders them as a
 * plain-text report. Migration code sets the public properties and calls RecordError as items
 * fail. PrintStatistics then reads that state and picks which sections to print by substring tests
 * on MigrationScope. ToString appends the numbers from the shared MigrationReport in MR. Errors
 * are grouped by message text, and that grouping drives the expected and unexpected counts and the
 * tab-separated error table. Nothing here clears recorded errors or counters.
 */
using GALLANIX.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MigrationEngine
{
    public class ClientMigrationStatistics
    {
        /// <summary>
        /// Shared report object: NumberOfFoldersInSource reads its folder count, and ToString
        /// appends its PrintNumbers output after the statistics.
        /// </summary>
        public MigrationReport MR = new MigrationReport();
        /// <summary>
        /// Error records keyed by exception message; each record is a two-element array of message
        /// and item text, kept in the order RecordError received them.
        /// </summary>
        private Dictionary<string, List<string[]>> _Errors = new Dictionary<string, List<string[]>>();
        /// <summary>
        /// Messages listed here are counted by NumExpectedErrors rather than NumUnexpectedErrors;
        /// the match is an exact, case-sensitive comparison with the whole message.
        /// </summary>
        public static readonly string[] ExceptedErrors = {"TBD"};

        public bool StoreMigrationCompleted { get; set; }

        public string MigrationScope { get; set; }
        /// <summary>
        /// These optional filters are printed only when they have a value and the scope names the
        /// matching area: Calendar for the appointment threshold, Mail for the other two.
        /// </summary>
        public DateTime? HistoricMailDateThreshold;
        public DateTime? HistoricAppointmentDateThreshold;
        public int? MigratedMailSizeCutoff_KB;
        public string DestinationProfileName { get; set; }

        public string SourceProfileName { get; set; }

        public string SourceStoreName { get; set; }

        /// <summary>
        /// Holds the name of a Redemption.TxStoreKind value, since SourceMailboxIsExchange compares
        /// it with those names as text.
        /// </summary>
        public string SourceMailboxType { get; set; }

        /// <summary>
        /// True only when the type text equals the primary Exchange, delegate Exchange or EAS
        /// store-kind name; null or any other text gives false, which hides the shared-mailbox and
        /// out-of-office lines in the report.
        /// </summary>
        public bool SourceMailboxIsExchange
        {
            get { return (SourceMailboxType == Redemption.TxStoreKind.skPrimaryExchangeMailbox.ToString() || SourceMailboxType == Redemption.TxStoreKind.skDelegateExchangeMailbox.ToString() || SourceMailboxType == Redemption.TxStoreKind.skEAS.ToString()); }
        }

        /// <summary>
        /// Returns the live dictionary, so changes made through it affect every count and report
        /// below.
        /// </summary>
        public  Dictionary<string, List<string[]>> Errors { get { return _Errors; } }

        /// <summary>
        /// Column titles written as the first row of PrintErrorReport.
        /// </summary>
        private static readonly string[] _ReportHeader = { "Error", "Name", "CreatedDate", "Guid", "Retrieved" };

        /// <summary>
        /// Appends one record under its message and creates the list on the first occurrence; for
        /// example, two failures with message "X" give one key holding two records. A null message
        /// throws from the dictionary lookup.
        /// </summary>
        public void RecordError(string exMessage, string itemString)
        {
            var errorItem = new[] {exMessage, itemString};
            if (Errors.ContainsKey(exMessage))
                Errors[exMessage].Add(errorItem);
            else
                Errors.Add(exMessage, new List<string[]> { errorItem });
        }

        /// <summary>
        /// Counts distinct messages, not records, so the two failures under one message count as
        /// one.
        /// </summary>
        public int NumErrorTypes
        {
            get { return Errors.Count; }
        }

        /// <summary>
        /// Sums the records under keys found in ExceptedErrors; since each key is either listed or
        /// not, this plus NumUnexpectedErrors always equals the total number of recorded errors.
        /// </summary>
        public int NumExpectedErrors
        {
            get
            {
                int result = 0;
                foreach (var pair in Errors)
                {
                    if (ExceptedErrors.Contains(pair.Key))
                        result += pair.Value.Count;
                }
                return result;
            }
        }

        public int NumUnexpectedErrors
        {
            get
            {
                int result = 0;
                foreach (var pair in Errors)
                {
                    if (!ExceptedErrors.Contains(pair.Key))
                        result += pair.Value.Count;
                }
                return result;
            }
        }

        /// <summary>
        /// Writes the header row, then one tab-joined line per record, grouped by message in
        /// dictionary enumeration order; with no errors only the header is returned.
        /// </summary>
        public string PrintErrorReport()
        {
            var message = new StringBuilder();
            message.AppendLine(String.Join("\t", _ReportHeader));
            foreach (var pair in Errors)
            {
                foreach (var value in pair.Value)
                {
                    message.AppendLine(String.Join("\t", value));
                }
            }
            return message.ToString();
        }

        public int NumberOfCategoriesInSource { get; set; }
        public int NumberOfCategoriesCreated { get; set; }
        /// <summary>
        /// Read-only view of the folder count held by MR, unlike the settable counters around it.
        /// </summary>
        public int NumberOfFoldersInSource { get { return MR.NEW_NumSourceFolders; } }
        public int NumberOfFoldersExisting { get; set; }
        public int NumberOfFoldersCreated { get; set; }
        public int NumberOfFolderTreesCopied { get; set; }
        public int UnfilteredItemsInSource { get; set; }
        public int UnfilteredMessagesInSource { get; set; }
        public int NumberOfMessagesInSource { get; set; }
        /// <summary>
        /// These skipped counts are what the report prints as "Target Existing" for each item type.
        /// </summary>
        public int NumberOfDuplicateMessagesSkipped { get; set; }
        public int NumberOfMessagesCreated { get; set; }

        public int UnfilteredContactsInSource { get; set; }
        public int NumberOfContactsInSource { get; set; }
        public int NumberOfDuplicateContactsSkipped { get; set; }
        public int NumberOfContactsCreated { get; set; }

        public int UnfilteredTasksInSource { get; set; }
        public int NumberOfTasksInSource { get; set; }
        public int NumberOfDuplicateTasksSkipped { get; set; }
        public int NumberOfTasksCreated { get; set; }

        public int UnfilteredNotesInSource { get; set; }
        public int NumberOfNotesInSource { get; set; }
        public int NumberOfDuplicateNotesSkipped { get; set; }
        public int NumberOfNotesCreated { get; set; }

        public int UnfilteredAppointmentsInSource { get; set; }
        public int NumberOfAppointmentsInSource { get; set; }
        public int NumberOfDuplicateAppointmentsSkipped { get; set; }
        public int NumberOfAppointmentsCreated { get; set; }

        public int NumberOfRulesInSource { get; set; }
        public int NumberOfRulesCreated { get; set; }

        public bool AutocompleteItemsCaptured { get; set; }
        public int NumberOfAutocompleteItemsInSource { get; set; }
        public int NumberOfAutocompleteItemsCopied { get; set; }

        public bool DefaultSignaturesCaptured { get; set; }
        public bool DefaultSignatureSuccessful { get; set; }
        public bool ReplySignatureSuccessful { get; set; }
        public bool DefaultSignatureWasSet { get; set; }
        public bool ReplySignatureWasSet { get; set; }

        public bool DestinationProfileSetAsDefault { get; set; }

        public bool OofAssistantSettingsWereCopied { get; set; }

        public int NumberOfPSTStoresAttached { get; set; }
        public int NumberOfShareMailboxesAttached { get; set; }
        public int NumberOfAdditionalAccountsSkipped { get; set; }

        /// <summary>
        /// An end time left at its default DateTime.MinValue is treated as unfinished, so no end
        /// time or duration is printed.
        /// </summary>
        public DateTime MigrationStartTime { get; set; }
        public DateTime MigrationEndTime { get; set; }

        /// <summary>
        /// Statistics come first, then MR's numbers, each followed by a line break.
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();
            result.AppendLine(PrintStatistics());
            result.AppendLine(MR.PrintNumbers());
            return result.ToString();
        }

        /// <summary>
        /// Builds the readable summary, with each section included only when MigrationScope
        /// contains its keyword in a case-sensitive substring test. The Exchange-only sections also
        /// require SourceMailboxIsExchange. A null scope prints only the source, times and a note.
        /// </summary>
        public string PrintStatistics()
        {
            StringBuilder result = new StringBuilder();
            try
            {
                result.AppendLine("");
                result.AppendLine(String.Format("Statistics for migration from: {0}:{1}", SourceProfileName, SourceStoreName));
                // ToUniversalTime treats a time of Unspecified kind as local before converting it.
                result.AppendLine(String.Format("Migration Start Time: {0}", MigrationStartTime.ToUniversalTime()));
                if (MigrationEndTime != DateTime.MinValue)
                {
                    result.AppendLine(String.Format("Migration End Time: {0}", MigrationEndTime.ToUniversalTime()));
                    // Duration() makes the span non-negative, so an end earlier than the start
                    // still shows a positive length.
                    result.AppendLine(String.Format("Migration Duration: {0:[d:]h:mm:ss}", MigrationEndTime.Subtract(MigrationStartTime).Duration().ToString()));
                }
                if (MigrationScope == null)
                {
                    result.AppendLine("Scopes is null");
                }
                else
                {
                    result.AppendLine(String.Format("Scopes: {0} ", MigrationScope));
                    if (MigrationScope.Contains("Switch Profile") && !String.IsNullOrEmpty(DestinationProfileName) && DestinationProfileSetAsDefault)
                    {
                        result.AppendLine(String.Format("Profile was switched to: {0} ", DestinationProfileName));
                    }
                    if (HistoricAppointmentDateThreshold.HasValue && MigrationScope.Contains("Calendar"))
                    {
                        result.AppendLine(String.Format("HistoricAppointmentDateThreshold: {0:MM/dd/yyyy} ", HistoricAppointmentDateThreshold.Value));
                    }
                    if (HistoricMailDateThreshold.HasValue && MigrationScope.Contains("Mail"))
                    {
                        result.AppendLine(String.Format("HistoricMailDateThreshold: {0:MM/dd/yyyy} ", HistoricMailDateThreshold.Value));
                    }
                    if (MigratedMailSizeCutoff_KB.HasValue && MigrationScope.Contains("Mail"))
                    {
                        result.AppendLine(String.Format("MigratedMailSizeCutoff_KB: {0} ", MigratedMailSizeCutoff_KB.Value));
                    }


                    // Prints the number of distinct messages rather than records, so three
                    // failures under two messages print 2; the full table follows only when any
                    // error exists.
                    result.AppendLine(String.Format("NumberOfErrors: {0} ", Errors.Count));
                    if (Errors.Count > 0)
                    {
                        result.AppendLine(PrintErrorReport());
                    }
                    result.AppendLine();
                    result.AppendLine("Additional Breakdown:");
                    if (MigrationScope.Contains("Mail"))
                    {
                        result.AppendLine(String.Format("Folders copied as a whole: {0} ", NumberOfFolderTreesCopied));
                        result.AppendLine(String.Format("Total unfiltered items in source: {0} ", UnfilteredItemsInSource));
                        result.AppendLine(String.Format("Unfiltered items in source by type: {0} msgs, {1}, contacts, {2} tasks, {3} notes, {4} appts ", UnfilteredMessagesInSource, UnfilteredContactsInSource, UnfilteredTasksInSource, UnfilteredNotesInSource, UnfilteredAppointmentsInSource));
                        // For folders, Total adds existing and created; for example, 12 in source,
                        // 3 existing and 9 added gives Total 12.
                        result.AppendLine(String.Format("Folders in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}", NumberOfFoldersInSource, NumberOfFoldersExisting, NumberOfFoldersCreated, (NumberOfFoldersExisting + NumberOfFoldersCreated)));
                        // For items, Total is duplicates skipped plus created; for example, 10 in
                        // source with 4 skipped and 5 created prints Total 9, a gap of 1 against
                        // the source count.
                        result.AppendLine(String.Format("Message Items in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}", NumberOfMessagesInSource, NumberOfDuplicateMessagesSkipped, NumberOfMessagesCreated, NumberOfDuplicateMessagesSkipped + NumberOfMessagesCreated));
                    }
                    if (MigrationScope.Contains("Contacts"))
                    {
                        result.AppendLine(String.Format("Contact Items in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}", NumberOfContactsInSource, NumberOfDuplicateContactsSkipped, NumberOfContactsCreated, NumberOfDuplicateContactsSkipped + NumberOfContactsCreated));
                    }
                    if (MigrationScope.Contains("Tasks"))
                    {
                        result.AppendLine(String.Format("Task Items in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}", NumberOfTasksInSource, NumberOfDuplicateTasksSkipped, NumberOfTasksCreated, NumberOfDuplicateTasksSkipped + NumberOfTasksCreated));
                    }
                    if (MigrationScope.Contains("Notes"))
                    {
                        result.AppendLine(String.Format("Note Items in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}", NumberOfNotesInSource, NumberOfDuplicateNotesSkipped, NumberOfNotesCreated, NumberOfDuplicateNotesSkipped + NumberOfNotesCreated));
                    }
                    if (MigrationScope.Contains("Calendar"))
                    {
                        result.AppendLine(String.Format("Appointments in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}", NumberOfAppointmentsInSource, NumberOfDuplicateAppointmentsSkipped, NumberOfAppointmentsCreated, NumberOfDuplicateAppointmentsSkipped + NumberOfAppointmentsCreated));
                    }

                    if (MigrationScope.Contains("Categories"))
                    {
                        result.AppendLine(String.Format("Categories in Source: {0} -> Target Created: {1}", NumberOfCategoriesInSource, NumberOfCategoriesCreated));
                    }

                    if (MigrationScope.Contains("Rules"))
                    {
                        result.AppendLine(String.Format("NumberOfRules in Source: {0} -> Target Created: {1}", NumberOfRulesInSource, NumberOfRulesCreated));
                    }

                    if (MigrationScope.Contains("AutoComplete Data"))
                    {
                        // The counts line below prints even when capture failed, right after this
                        // note.
                        if (!AutocompleteItemsCaptured) { result.AppendLine("Autocomplete Items were not captured from source"); }
                        result.AppendLine(String.Format("Autocomplete Items in Source: {0} Target Created: {1}", NumberOfAutocompleteItemsInSource, NumberOfAutocompleteItemsCopied));
                    }

                    if (MigrationScope.Contains("Signature Settings"))
                    {
                        // Without captured signatures, neither the new nor the reply outcome is
                        // reported. Otherwise each is reported as re-selected, failed, or not
                        // previously selected.
                        if (!DefaultSignaturesCaptured) { result.AppendLine(String.Format("{0}", "Default Signatures Were Not Captured")); }
                        else
                        {
                            if (DefaultSignatureWasSet)
                            {
                                if (DefaultSignatureSuccessful) { result.AppendLine(String.Format("{0}", "Default New Signature Was Successfully Re-selected")); }
                                else {result.AppendLine(String.Format("{0}", "Default New Signature Could Not Be Re-selected"));}
                            }
                            else { result.AppendLine(String.Format("{0}", "A Default New Signature Was Not Previously Selected")); }

                            if (ReplySignatureWasSet)
                            {
                                if (ReplySignatureSuccessful) { result.AppendLine(String.Format("{0}", "Default Reply Signature Was Successfully Re-selected")); }
                                else {result.AppendLine(String.Format("{0}", "Default Reply Signature Could Not Be Re-selected"));}
                            }
                            else { result.AppendLine(String.Format("{0}", "A Default Reply Signature Was Not Previously Selected")); }
                        }      
                    }

                    if (MigrationScope.Contains("PST Files"))
                    {
                        // Zero counts are left out, so this section can print nothing.
                        if (NumberOfPSTStoresAttached > 0) result.AppendLine(String.Format("PST Stores Attached: {0}", NumberOfPSTStoresAttached));
                        if (NumberOfAdditionalAccountsSkipped > 0) result.AppendLine(String.Format("NumberOfAdditionalAccountsSkipped: {0} ", NumberOfAdditionalAccountsSkipped));
                    }

                    // Printed only for Exchange-type sources, even when the scope includes it.
                    if (MigrationScope.Contains("Shared Mailboxes") && SourceMailboxIsExchange)
                    {
                        result.AppendLine(String.Format("NumberOfShareMailboxesAttached: {0} ", NumberOfShareMailboxesAttached));
                    }

                    if (MigrationScope.Contains("Out Of Office Settings") && SourceMailboxIsExchange)
                    {
                        result.AppendLine(String.Format("OofAssistantSettingsWereCopied: {0} ", OofAssistantSettingsWereCopied ? "Yes" : "No"));
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception while formatting is appended to the text instead of propagating,
                // so the lines built before it are kept.
                result.AppendLine("Migration statistics exception: " + ex);
            }
            return result.ToString();
        }
    }
}
