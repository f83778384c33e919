/*
 * Writes per-scope status strings into a DetailedResults collection during a migration run. Two
 * low-level writers do the actual work. UpdateStatusInDetailedResults goes through AddOrUpdate,
 * and AddStatusInDetailedResultsIfKeyNotPresent goes through Add. The other methods walk a fixed
 * list of scope names, such as Mail, Rules or Switch Profile, and call one writer per name. They
 * do this either only for names found in Configuration.Scopes or, in AddFailedResultForAllScopes,
 * for all nineteen names. Both writers share one static flag, so only the first failure from
 * either of them is logged as an error.
 */
using System;
using GALLANIX.Common.Types;
using Common;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace Outlook2016Migrator
{
    /// <summary>
    /// Records one status string per scope name in a DetailedResults. Every write goes through
    /// AddOrUpdate, or Add where a status already recorded is kept, and an exception from it is
    /// logged and swallowed, so a failed status write never stops the migration step that made it.
    /// </summary>
    public class DetailedResultsHelper
    {
        /// <summary>
        /// Stores value only when the key has no status yet; a status already stored is kept.
        /// </summary>
        public static void AddStatusInDetailedResultsIfKeyNotPresent(DetailedResults detailedMigrationResults, string key, string value)
        {
            // The catch is per key, so a caller that writes many keys in a row still reaches every
            // later key when one write throws.
            try
            {
                detailedMigrationResults.Add(key, value);
            }
            catch (Exception ex)
            {
                // The flag is shared with UpdateStatusInDetailedResults, so after the first
                // failure from either writer, later failures from both are logged only at Warning
                // level.
                if (!_loggedUpdateStatusExceptionOnce)
                {
                    // Only this first report carries the exception object and event id 7575757;
                    // its text is a literal naming SetStatusInDetailedResultsIfKeyNotPresent, so
                    // log searches must use that text rather than the method name.
                    ClientAppLogging.Log($"Exception in SetStatusInDetailedResultsIfKeyNotPresent {key} => {value} (update failed)", ex, System.Diagnostics.TraceEventType.Error, 7575757);
                    // Nothing in this class clears the flag again, so it stays set for the
                    // lifetime of the process.
                    _loggedUpdateStatusExceptionOnce = true;
                }
                else
                {
                    // Later failures record only key, value and Warning level with event id 0,
                    // without the exception details.
                    ClientAppLogging.Log($"Exception in SetStatusInDetailedResultsIfKeyNotPresent {key} => {value} (update failed)", System.Diagnostics.TraceEventType.Warning, 0);
                }
            }
        }

        /// <summary>
        /// Static, so one flag covers every DetailedResults instance and every thread; volatile
        /// makes a write from one thread visible to reads on others.
        /// </summary>
        static volatile bool _loggedUpdateStatusExceptionOnce = false;
        /// <summary>
        /// Writes through AddOrUpdate on the collection, the path used by every Update and
        /// AddResult helper below; failures are caught and logged as in the Add path above, sharing
        /// its flag.
        /// </summary>
        public static void UpdateStatusInDetailedResults(DetailedResults detailedMigrationResults, string key, string value)
        {
            try
            {
                detailedMigrationResults.AddOrUpdate(key, value);
            }
            catch (Exception ex)
            {
                if (!_loggedUpdateStatusExceptionOnce)
                {
                    // Uses nameof, so this message follows the method's name; it shares event id
                    // 7575757 with the Add path, so the two are told apart only by the text.
                    ClientAppLogging.Log($"Exception in {nameof(UpdateStatusInDetailedResults)} {key} => {value} (update failed)", ex, System.Diagnostics.TraceEventType.Error, 7575757);
                    _loggedUpdateStatusExceptionOnce = true;
                }
                else
                {
                    // This Warning text has no "Exception in" prefix, unlike the Add path's
                    // Warning, which matters when filtering logs by that prefix.
                    ClientAppLogging.Log($"{nameof(UpdateStatusInDetailedResults)} {key} => {value} (update failed)", System.Diagnostics.TraceEventType.Warning, 0);
                }
            }
        }

        /// <summary>
        /// Applies newSetting to each of the eight data scopes below that appears in
        /// configuration.Scopes, and ignores every other name. Example: with Scopes holding Mail
        /// and Rules, only Mail is written, because Rules belongs to the settings list in
        /// AddResultForSettingItemsInScope.
        /// </summary>
        public static void UpdateResultForDataItemsInScope(Configuration configuration, DetailedResults detailedMigrationResults, string newSetting)
        {
            // Each check is independent, so any subset of the eight names can be written, and a
            // failure on one name still lets the later checks run.
            if (configuration.Scopes.Contains("Mail"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Mail", newSetting);

            if (configuration.Scopes.Contains("Deleted Items"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Deleted Items", newSetting);

            if (configuration.Scopes.Contains("Sent Items"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Sent Items", newSetting);

            if (configuration.Scopes.Contains("Contacts"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Contacts", newSetting);

            if (configuration.Scopes.Contains("Calendar"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar", newSetting);

            if (configuration.Scopes.Contains("Journal Items"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Journal Items", newSetting);

            if (configuration.Scopes.Contains("Tasks"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Tasks", newSetting);

            if (configuration.Scopes.Contains("Notes"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Notes", newSetting);
        }

        /// <summary>
        /// Covers the same eight data scopes as UpdateResultForDataItemsInScope and also writes
        /// through UpdateStatusInDetailedResults, so it uses AddOrUpdate rather than the Add path
        /// that keeps earlier statuses.
        /// </summary>
        public static void AddResultForDataItemsInScope(Configuration configuration, DetailedResults detailedMigrationResults, string newSetting)
        {
            if (configuration.Scopes.Contains("Mail"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Mail", newSetting);

            if (configuration.Scopes.Contains("Deleted Items"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Deleted Items", newSetting);

            if (configuration.Scopes.Contains("Sent Items"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Sent Items", newSetting);

            if (configuration.Scopes.Contains("Contacts"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Contacts", newSetting);

            if (configuration.Scopes.Contains("Calendar"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar", newSetting);

            if (configuration.Scopes.Contains("Journal Items"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Journal Items", newSetting);

            if (configuration.Scopes.Contains("Tasks"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Tasks", newSetting);

            if (configuration.Scopes.Contains("Notes"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Notes", newSetting);
        }

        /// <summary>
        /// This is the settings-side counterpart of the data-scope helpers: it writes newSetting
        /// through AddOrUpdate for each of the ten settings scopes present in configuration.Scopes.
        /// Switch Profile is in neither list, so only the failure helpers below write it.
        /// </summary>
        public static void AddResultForSettingItemsInScope(Configuration configuration, DetailedResults detailedMigrationResults, string newSetting)
        {
            if (configuration.Scopes.Contains("PST Files"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", newSetting);

            if (configuration.Scopes.Contains("AutoComplete Data"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", newSetting);

            if (configuration.Scopes.Contains("Calendar Options"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", newSetting);

            if (configuration.Scopes.Contains("Categories"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", newSetting);

            if (configuration.Scopes.Contains("Junk-Mail Options"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", newSetting);

            if (configuration.Scopes.Contains("Out Of Office Settings"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", newSetting);

            if (configuration.Scopes.Contains("Quick Steps"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", newSetting);

            if (configuration.Scopes.Contains("Rules"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", newSetting);

            if (configuration.Scopes.Contains("Shared Mailboxes"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", newSetting);

            if (configuration.Scopes.Contains("Signature Settings"))
                UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", newSetting);
        }
        /// <summary>
        /// Writes Failed for every in-scope entry among Switch Profile, the eight data scopes and
        /// the ten settings scopes that has no status yet; a status already recorded is kept.
        /// </summary>
        public static void AddFailedResultForItemsInScopeNotCompleted(Configuration configuration, DetailedResults detailedMigrationResults)
        {
            // One status value from WebServiceConstants is reused for all nineteen candidate keys.
            var status = WebServiceConstants.Actions.ActionStatus.Failed;

            // Unlike the data and settings helpers, this method also covers Switch Profile.
            // Example: with Scopes holding Switch Profile and Mail, only those two names are
            // offered as Failed, and the other seventeen names are left alone.
            if (configuration.Scopes.Contains("Switch Profile"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Switch Profile", status);

            if (configuration.Scopes.Contains("Mail"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Mail", status);

            if (configuration.Scopes.Contains("Deleted Items"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Deleted Items", status);

            if (configuration.Scopes.Contains("Sent Items"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Sent Items", status);

            if (configuration.Scopes.Contains("Contacts"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Contacts", status);

            if (configuration.Scopes.Contains("Calendar"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar", status);

            if (configuration.Scopes.Contains("Journal Items"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Journal Items", status);

            if (configuration.Scopes.Contains("Tasks"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Tasks", status);

            if (configuration.Scopes.Contains("Notes"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Notes", status);

            if (configuration.Scopes.Contains("PST Files"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "PST Files", status);

            if (configuration.Scopes.Contains("AutoComplete Data"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "AutoComplete Data", status);

            if (configuration.Scopes.Contains("Calendar Options"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar Options", status);

            if (configuration.Scopes.Contains("Categories"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Categories", status);

            if (configuration.Scopes.Contains("Junk-Mail Options"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Junk-Mail Options", status);

            if (configuration.Scopes.Contains("Out Of Office Settings"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Out Of Office Settings", status);

            if (configuration.Scopes.Contains("Quick Steps"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Quick Steps", status);

            if (configuration.Scopes.Contains("Rules"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Rules", status);

            if (configuration.Scopes.Contains("Shared Mailboxes"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Shared Mailboxes", status);

            if (configuration.Scopes.Contains("Signature Settings"))
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Signature Settings", status);
        }

        /// <summary>
        /// Takes no Configuration and offers Failed for all nineteen names, so names that were
        /// never in scope are also marked Failed when they have no status yet.
        /// </summary>
        public static void AddFailedResultForAllScopes(DetailedResults detailedMigrationResults)
        {
            var failed = WebServiceConstants.Actions.ActionStatus.Failed;
            // Each call catches its own exceptions, so a failure on one name does not keep the
            // later names from being written.
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Switch Profile", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Mail", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Deleted Items", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Sent Items", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Contacts", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Journal Items", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Tasks", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Notes", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "PST Files", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "AutoComplete Data", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar Options", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Categories", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Junk-Mail Options", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Out Of Office Settings", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Quick Steps", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Rules", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Shared Mailboxes", failed);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Signature Settings", failed);
        }
    }
}
