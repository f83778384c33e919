/*
 * Copies captured autocomplete (nickname) entries from locally persisted email data into the
 * destination profile's nickname list through a Redemption session, and records counts and a
 * status in the migration statistics and detailed results. The main method can first check the
 * destination address book and the existing nicknames for legacy Exchange addresses, and it clears
 * the existing nicknames when they hold legacy entries and the address book check found none. Each
 * source item is then added by its type. Exchange items are tried against the GAL by name, then
 * against the address book by SMTP address, and finally added as a plain string, which is removed
 * again if it resolves to a non-ExchangeLabs X.500 address. The list is saved after each item when
 * incrementalSave is set and once at the end, with a retry after closing Outlook when that save
 * fails because the file is in use.
 */
using System;
using System.Collections.Generic;
using BravoTro.MigrationAssistant.ClientFramework;
using GALLANIX.Common.Types;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System.Diagnostics;
using BravoTro.MigrationAssistant.Common.Constants;
using static BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions;
using System.Threading;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Common.Properties;
using Redemption;
using static BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Returns true when the nickname list was saved, when the source holds no nicknames, or
        /// when a failed save still leaves more target entries than source items; otherwise it
        /// returns false. withGAL enables both lookups for EX items, and incrementalSave saves
        /// after every source item. The two check flags turn on the legacy-address checks against
        /// the address book and the existing target nicknames. statistics and
        /// detailedMigrationResults are updated in place, and progress is reported under
        /// taskNumberAutocompletes.
        /// </summary>
        private bool CopyAutoCompleteItemsFromEmailData(RDOSession destinationSession, ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults, int taskNumberAutocompletes, out string failureReason, bool withGAL = false, bool incrementalSave = false, bool checkAddressBookForLegacyEntries = false, bool checkDestinationForLegacyEntries = false)
        {

            // The status is recorded as Failed up front, so any path that ends before a later
            // status update, including the outer catch, still reports a failure.
            UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);
            bool success = false;
            bool hasLegacyAddressEntry = false;
            // Cleared when the address book holds legacy entries; it only gates the clearing of
            // existing target nicknames further down, not the copy itself.
            bool useAutocompleteItems = true;
            if (checkAddressBookForLegacyEntries)
            {
                if (showMoreDetailedProgress) UpdateProgress(string.Format(Resources.UpdateProgress_Checking_addressbook_for_legacy_exchange_addresses), 0.1, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);
                // This check runs before anything is copied, and its progress is reported as 0.1
                // of the task.
                if (AreThereLegacyExchangeEntriesInAddressBook(destinationSession))
                {
                    failureReason = string.Format("Current Default Address Book contains Legacy Exchange Entries");
                    ClientAppLogging.Log(failureReason, TraceEventType.Verbose);
                    useAutocompleteItems = false;
                }
            }
            else
            {
                ClientAppLogging.Log(string.Format("Skipping Check for legacy exchange addresses in addressbook"), TraceEventType.Verbose);
            }

            // An out parameter must be assigned on every path. It starts empty here and is set
            // again only by the branches that report a reason or by the catch blocks.
            failureReason = "";
            // The lists hold each item's description string. namesFailed feeds the final check
            // that decides whether every source item failed, and namesSkipped is only reported in
            // the summary text.
            List<string> namesCopied = new List<string>();
            List<string> namesFailed = new List<string>();
            List<string> namesSkipped = new List<string>();

            try
            {
                RDOAddressBook destinationAddressBook = destinationSession.AddressBook;
                RDOAddressList globalAddressList = destinationSession.AddressBook.GAL;
                // Without a GAL both lookups for EX items are switched off, so those items fall
                // through to the plain string fallback.
                if (globalAddressList == null) withGAL = false;

                ClientAppLogging.Log("Begin Autocomplete item migration from emailData " + (withGAL ? "with GAL" : "without GAL"), TraceEventType.Verbose);

                // Source nicknames are read from the persisted email data rather than from a
                // profile session; only the destination is opened through Redemption here.
                EmailData emailData = PersistedClientData.GetEmailData();
                ClientAppLogging.Log(string.Format("Load source and destination nicknames"), TraceEventType.Verbose);
                AutocompleteItemCollection sourceNickNames = emailData.AutocompleteItems;
                ClientAppLogging.Log(string.Format("Found '{0}' nicknames in emailData", sourceNickNames.Count), TraceEventType.Verbose);

                // Assumed captured unless the email data carries an error reason, in which case
                // the flag is cleared below.
                statistics.AutocompleteItemsCaptured = true;
                // A non-empty capture error takes precedence over the item count: the method
                // returns false with both statistics at zero even if items were stored.
                if (!string.IsNullOrEmpty(emailData.AutocompleteErrorReason))
                {
                    failureReason = string.Format("No nicknames captured in emailData. Reason: {0}", emailData.AutocompleteErrorReason);
                    statistics.AutocompleteItemsCaptured = false;
                    ClientAppLogging.Log(failureReason, TraceEventType.Verbose);
                    success = false;
                    statistics.NumberOfAutocompleteItemsInSource = 0;
                    statistics.NumberOfAutocompleteItemsCopied = 0;
                    UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);

                    if (showMoreDetailedProgress) UpdateProgress(string.Format(Resources.UpdateProgress_Checking_addressbook_for_legacy_exchange_addresses), -1, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);
                }
                else if (sourceNickNames.Count == 0)
                {
                    failureReason = string.Format("No nicknames in emailData");
                    ClientAppLogging.Log(failureReason, TraceEventType.Verbose);
                    // An empty source is not an error: the task is reported Completed and the
                    // method returns true without opening the destination nicknames.
                    success = true;
                    statistics.NumberOfAutocompleteItemsInSource = 0;
                    statistics.NumberOfAutocompleteItemsCopied = 0;
                    UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);
                }
                else if (hasLegacyAddressEntry)
                {
                    failureReason = string.Format("Current Default Address Book contains Legacy Exchange Entries and will be ignored");
                    ClientAppLogging.Log(failureReason, TraceEventType.Verbose);
                    // This branch records the source count but copies nothing and marks the task
                    // Ignored, while success stays false.
                    statistics.NumberOfAutocompleteItemsInSource = sourceNickNames.Count;
                    statistics.NumberOfAutocompleteItemsCopied = 0;
                    UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Ignored);
                }
                else
                {
                    // The target list already holds the destination's existing nicknames, and new
                    // entries are appended to it. Its Count later includes those existing entries
                    // as well as the copied ones.
                    RDONicknames targetNickNames = GetNickNamesForProfile(destinationSession);
                    // The comparison only changes the log text; copying proceeds either way.
                    if (targetNickNames.Count >= sourceNickNames.Count)
                    {
                        ClientAppLogging.Log(string.Format("Found '{0}' nicknames in target. At least as many as in source.", targetNickNames.Count), TraceEventType.Verbose);
                    }
                    else {
                        ClientAppLogging.Log(string.Format("Found '{0}' nicknames in target", targetNickNames.Count), TraceEventType.Verbose);
                    }
                    if (checkDestinationForLegacyEntries)
                    {
                        if (showMoreDetailedProgress) UpdateProgress(string.Format(Resources.UpdateProgress_Checking_existing_autocomplete_items_for_legacy_exchange_addresses), 0.1, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);
                        bool foundLegacyEntries = AreThereLegacyDNEntriesInAutocomplete(targetNickNames, destinationSession);
                        // Existing nicknames are erased only when legacy DN entries were found in
                        // them and the address book check, if it ran, found none. If the address
                        // book does hold legacy entries, the existing nicknames are kept.
                        if (useAutocompleteItems && foundLegacyEntries)
                        {
                            if (showMoreDetailedProgress) UpdateProgress(string.Format(Resources.UpdateProgress_Erasing_existing_autocomplete_items_because_of_legacy_exchange_addresses), 0.15, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);
                            ClearAutocompleteItems(targetNickNames, destinationSession.ProfileName);
                        }
                        else
                        {
                            ClientAppLogging.Log(string.Format("No legacy addresses were found in target", targetNickNames.Count), TraceEventType.Verbose);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Skipping Check for LegacyDNEntriesInAutocomplete in destination", targetNickNames.Count), TraceEventType.Verbose);
                    }
                    // The source count is set before the loop, so the statistics hold it even if
                    // the loop throws into the outer catch; the copied count is written after the
                    // loop.
                    statistics.NumberOfAutocompleteItemsInSource = sourceNickNames.Count;
                    statistics.NumberOfAutocompleteItemsCopied = 0;
                    // counterForLog only drives the subtotal log. numCopied counts target
                    // additions, which can exceed the number of source items because one lookup
                    // may add several entries.
                    int counterForLog = 0;
                    int numCopied = 0;
                    // When this flag is set, EX items that find no match are not added as plain
                    // strings and go to namesFailed instead.
                    bool hasLegacyAddressEntryTarget = false;
                    foreach (AutocompleteItem nn in sourceNickNames)
                    {
                        // The description string is the value added for SMTP, ITEM and unmatched
                        // EX items, and it is the key used in the name lists and logs.
                        string description = nn.nicknameEntry();

                        try
                        {
                            bool added = false;

                            // EX items try up to three ways in turn, each guarded by added, and
                            // SMTP and ITEM items are added straight from description. Any other
                            // type is logged and counted neither as copied nor as failed, which
                            // matters for the all-failed check after the loop.
                            switch (nn.Type)
                            {
                                case "EX":
                                    //Name entry with X500 and Legacy exchange address because nn.Name is not to be trusted as it is locale dependant
                                    if (withGAL && !String.IsNullOrEmpty(nn.Name))
                                    {
                                        // A null result leaves added false, so the address book
                                        // lookup below still gets a chance.
                                        RDOAddressEntries foundGALEntries = SafeResolveNameExInGAL(globalAddressList, nn.Name);
                                        if (foundGALEntries != null)
                                        {
                                            RDOAddressEntry foundEntry = foundGALEntries.GetFirst();
                                            // Every entry the GAL returns is added, not only the
                                            // first. One source name can therefore add several
                                            // nicknames, each counted in numCopied and
                                            // namesCopied.
                                            while (foundEntry != null)
                                            {
                                                // A name that differs, ignoring case, is still
                                                // added; the mismatch is only logged as a warning.
                                                if (!foundEntry.Name.Equals(nn.Name, StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    ClientAppLogging.Log(string.Format("Warning matched GAL Exchange entry Name: {0} with Source Name: {1}", foundEntry.Name, nn.Name), TraceEventType.Verbose);
                                                }

                                                try
                                                {
                                                    // A failed add leaves added unchanged and records
                                                    // nothing, so the next matching entry or the later
                                                    // fallbacks can still add the item.
                                                    targetNickNames.Add(foundEntry);
                                                    numCopied++;
                                                    counterForLog++;
                                                    added = true;
                                                    namesCopied.Add(description);
                                                    ClientAppLogging.Log(string.Format("Added GAL Exchange entry (Name) for Name: {0} Entry Address: {1} Alias: {2} SMTPAddress: {3} Type: {4}",
                                                        foundEntry.Name, foundEntry.Address, foundEntry.Alias, foundEntry.SMTPAddress, foundEntry.Type), TraceEventType.Verbose);
                                                }
                                                catch (Exception e)
                                                {
                                                    ClientAppLogging.Log(string.Format("Exception adding matching GAL Exchange entry (Name) for Name: {0} Entry Address: {1} Alias: {2} SMTPAddress: {3} Type: {4}",
                                                     foundEntry.Name, foundEntry.Address, foundEntry.Alias, foundEntry.SMTPAddress, foundEntry.Type), e, TraceEventType.Error);
                                                    //procedd as if not added do not log namesCopied.Add(description)
                                                }

                                                foundEntry = foundGALEntries.GetNext();
                                            }
                                        }
                                    }

                                    //Matching ??EXADDRESS?? SMTPAddress entry with o= exchange Address only
                                    if (!added && withGAL && destinationAddressBook != null && !string.IsNullOrEmpty(nn.SMTPAddress))
                                    {
                                        // Runs only if the GAL pass added nothing and the item has
                                        // an SMTP address. The lookup takes both the name and the
                                        // SMTP address, and like the GAL pass it adds every entry
                                        // returned.
                                        RDOAddressEntries foundAddressBookEntries = SafeResolveNameExInAddressBook(destinationAddressBook, nn.Name, nn.SMTPAddress);
                                        if (foundAddressBookEntries != null)
                                        {
                                            RDOAddressEntry foundEntry = foundAddressBookEntries.GetFirst();
                                            while (foundEntry != null)
                                            {
                                                // An empty source name skips the comparison;
                                                // otherwise a mismatch is only a warning and the
                                                // entry is still added.
                                                if (!string.IsNullOrEmpty(nn.Name) && !SafeNamesMatch(nn.Name, foundEntry.Name))
                                                {
                                                    ClientAppLogging.Log(string.Format("Warning: Inserting Exchange AddressBook entry Name: '{0}' in place of Source Name: '{1}' with same SMTP Address'{2}'",
                                                                                       foundEntry.Name, nn.Name, nn.SMTPAddress), TraceEventType.Verbose);
                                                }

                                                try
                                                {
                                                    targetNickNames.Add(foundEntry);
                                                    numCopied++;
                                                    counterForLog++;
                                                    added = true;
                                                    namesCopied.Add(description);
                                                    ClientAppLogging.Log(string.Format("Add GAL address for '{0}' Entry Address: '{1}' Alias: {2} Type: '{3}'",
                                                                                       foundEntry.Name, foundEntry.Address, foundEntry.Alias, foundEntry.Type), TraceEventType.Verbose);
                                                }
                                                catch (Exception e)
                                                {
                                                    ClientAppLogging.Log(string.Format("Exception 0 adding GAL address for '{0}' Entry Address: {1} Alias: {2} Type: {3}",
                                                                         foundEntry.Name, foundEntry.Address, foundEntry.Alias, foundEntry.Type), e, TraceEventType.Error);
                                                    //procedd as if not added do not log namesCopied.Add(nameToCopy)
                                                }
                                                // Each entry is released after its add attempt and
                                                // before the next one is fetched, and the collection
                                                // is released once the walk ends.
                                                SafeReleaseComObject(foundEntry);
                                                foundEntry = foundAddressBookEntries.GetNext();
                                            }
                                            SafeReleaseComObject(foundAddressBookEntries);
                                        }
                                    }

                                    //Details not found, just copy the Exchange X500 Address as a SMTP address (Don't worry about LegacyDN Exchange address, because it acts the same and may need to be resolved to work better)
                                    if (!added)
                                    {
                                        // This is the fallback for EX items that neither lookup
                                        // added. The description string is added directly, then
                                        // the resulting address entry is checked, and the nickname
                                        // is removed again if it looks like a legacy address.
                                        if (!hasLegacyAddressEntryTarget)
                                        {
                                            try
                                            {
                                                bool alreadyAdded = false;
                                                ClientAppLogging.Log(string.Format("Add entry for '{0}' Name: '{1}' SMTP Address: '{2}' as SMTP '{3}'", nn.Type, nn.Name, nn.SMTPAddress, description), TraceEventType.Verbose);
                                                var addedEntry = targetNickNames.Add(description);
                                                // alreadyAdded marks that the string add did not
                                                // throw. It is cleared again if the check below
                                                // removes the entry, and only a true value counts
                                                // the item as copied.
                                                alreadyAdded = true;
                                                
                                                // Ensure that the AddressEntry for the added email address does not contain a legacy exchange address. At this point, this should already be resolved, but just to be safe
                                                RDOAddressEntry description_AddressEntry = SafeGetAddressEntry(addedEntry);
                                                // A null address entry is accepted: the nickname
                                                // stays and is counted as copied.
                                                if (description_AddressEntry != null)
                                                {
                                                    // The test is a case-sensitive substring match. An
                                                    // address containing o=ExchangeLabs is kept, an
                                                    // address containing o=SomeOrg but not
                                                    // o=ExchangeLabs is removed, and an address without
                                                    // o= at all, such as a plain SMTP address, is kept.
                                                    if (description_AddressEntry.Address.Contains("o="))
                                                    {
                                                        if (description_AddressEntry.Address.Contains("o=ExchangeLabs"))
                                                        {
                                                            ClientAppLogging.Log(string.Format("Verified that added entry for '{0}' Name: '{1}' SMTP Address: '{2}' has ExchangeLabs AddressEntry: '{3}'", description_AddressEntry.Type, addedEntry.Name, addedEntry.SMTPAddress, description_AddressEntry.Address), TraceEventType.Verbose);
                                                        }
                                                        else
                                                        {
                                                            ClientAppLogging.Log(string.Format("Removing added entry for '{0}' Name: '{1}' SMTP Address: '{2}' because it may have resolved to a legacy AddressEntry: '{3}'",
                                                                description_AddressEntry.Type, addedEntry.Name, addedEntry.SMTPAddress, description_AddressEntry.Address), TraceEventType.Verbose);
                                                            // The entry just added is last in the list, so
                                                            // removing the last nickname undoes this add; the
                                                            // item is then counted as failed rather than copied.
                                                            RemoveLastNickname(targetNickNames);
                                                            namesFailed.Add(description);
                                                            alreadyAdded = false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        ClientAppLogging.Log(string.Format("Verified that added entry for '{0}' Name: '{1}' SMTP Address: '{2}' has Non-X.500 AddressEntry: '{3}'", description_AddressEntry.Type, addedEntry.Name, addedEntry.SMTPAddress, description_AddressEntry.Address), TraceEventType.Verbose);
                                                    }
                                                }
                                                else {
                                                    ClientAppLogging.Log(string.Format("Added entry for '{0}' Name: '{1}' SMTP Address: '{2}' has no address entry", nn.Type, addedEntry.Name, addedEntry.SMTPAddress), TraceEventType.Verbose);
                                                }

                                                if (alreadyAdded)
                                                {
                                                    numCopied++;
                                                    counterForLog++;
                                                    namesCopied.Add(description);
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                // This must be an invalid SMTP address
                                                ClientAppLogging.Log(string.Format("Exception 5 adding EX Entry as SMTP {0}", description), e, System.Diagnostics.TraceEventType.Error);
                                            }
                                        }
                                        else
                                        {
                                            // Items skipped here are recorded as failed, not as
                                            // skipped, so they count toward the all-failed check.
                                            ClientAppLogging.Log(string.Format("Skipping entry of '{0}' Name: '{1}' SMTP Address: '{2}' as SMTP '{3}' because of possible legacy resolution", nn.Type, nn.Name, nn.SMTPAddress, description), TraceEventType.Verbose);
                                            namesFailed.Add(description);
                                        }
                                    }
                                    break;

                                case "SMTP":
                                case "ITEM":
                                    try
                                    {
                                        ClientAppLogging.Log(string.Format("Add entry for '{0}' Name: '{1}' SMTP Address: '{2}' as SMTP '{3}'", nn.Type, nn.Name, nn.SMTPAddress, description), TraceEventType.Verbose);
                                        // An add that throws is only logged: the item goes into
                                        // neither namesCopied nor namesFailed, so it keeps the
                                        // all-failed check from matching.
                                        targetNickNames.Add(description);
                                        numCopied++;
                                        counterForLog++;
                                        namesCopied.Add(description);
                                    }
                                    catch (Exception e)
                                    {
                                        // This must be an invalid SMTP address
                                        ClientAppLogging.Log(string.Format("Exception 5 adding SMTP String Entry {0}", description), e, System.Diagnostics.TraceEventType.Error);
                                        //Do not add to namesFailed because maybe it already existed there?
                                    }
                                    break;

                                default:
                                    // Unknown types are logged as errors but are not added to
                                    // namesFailed.
                                    ClientAppLogging.Log(string.Format("Email data autocomplete item {0} has unknown type {1}", description, nn.Type), TraceEventType.Error);
                                    break;
                            }

                            // Because one item can add several entries, the counter may pass 50
                            // before this check; it is reset to zero, not reduced by 50.
                            if (counterForLog >= 50)
                            {
                                ClientAppLogging.Log(string.Format("Subtotal nicknames = {0}", numCopied), TraceEventType.Verbose);
                                counterForLog = 0;
                            }
                            // The divisor cannot be zero here, since an empty source took the
                            // earlier branch. Progress maps none copied to 0.2 and all copied to
                            // 0.9; for example, 30 copied of 60 gives 0.5 * 0.7 + 0.2 = 0.55. The
                            // cap holds the value at 0.9 when multiple matches push numCopied
                            // above the source count.
                            double presProgress = (double)numCopied / (double)sourceNickNames.Count;
                            double percentComplete = Math.Min(0.9, presProgress * 0.7 + 0.2);//Started at 0.20 ended at 0.9;
                            if (showMoreDetailedProgress) UpdateProgress(string.Format(Resources.UpdateProgress_Added_Autocomplete_Item_0_1, numCopied, description), percentComplete, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: true);
                        }
                        catch (Exception e)
                        {
                            // Reached when something outside the inner try blocks throws, such as
                            // a lookup, a name comparison or the progress update. The item is
                            // recorded as failed and the loop continues.
                            namesFailed.Add(description);
                            ClientAppLogging.Log(string.Format("Exception 4 Adding '{0}' DisplayAs: '{1}' Description: '{2}'", nn.Name, nn.SMTPAddress, description), e, TraceEventType.Error, 2000446);
                        }

                        // With incrementalSave the list is saved after each source item, whether
                        // or not that item added anything, so a failed save points at the latest
                        // addition.
                        if (incrementalSave)
                        {
                            try
                            {
                                targetNickNames.Save();
                                int count = targetNickNames.Count;
                                // Item(count) reads the last entry, since the collection's indexes
                                // run from 1 to Count.
                                RDONickName lastAdded = targetNickNames.Item(count);
                                ClientAppLogging.Log(string.Format("Saved '{0}' items. Last one with values '{1}':'{2}'", count, lastAdded.Name, lastAdded.SMTPAddress), TraceEventType.Verbose);
                            }
                            catch (Exception)
                            {
                                // A failed save removes the last entry so later saves do not carry
                                // it again; a failed removal is only logged, and the loop moves
                                // on.
                                int count = targetNickNames.Count;
                                ClientAppLogging.Log(string.Format("Save items failed after item# {0} was added", count), TraceEventType.Verbose);
                                try
                                {
                                    RDONickName lastAdded = targetNickNames.Item(count);
                                    ClientAppLogging.Log(string.Format("Remove item# '{0}' with values '{1}':'{2}'", count, lastAdded.Name, lastAdded.SMTPAddress), TraceEventType.Verbose);
                                    targetNickNames.Remove(targetNickNames.Count);
                                    ClientAppLogging.Log(string.Format("Removed item# '{0}'", count), TraceEventType.Verbose);
                                }
                                catch (Exception)
                                {
                                    ClientAppLogging.Log(string.Format("Failed to remove item# '{0}'", count), TraceEventType.Verbose);
                                }
                            }
                        }
                        // Each source item is released after its processing and any incremental
                        // save, including when it failed.
                        SafeReleaseComObject(nn);
                    }
                    // numCopied counts entries added to the target, which may differ from the
                    // number of source items copied.
                    statistics.NumberOfAutocompleteItemsCopied = numCopied;
                    if (showMoreDetailedProgress) UpdateProgress(string.Format(Resources.UpdateProgress_Added_0_Autocomplete_Items, numCopied), 0.95, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);

                    try
                    {
                        //This can fail if there are too many? Or some other general error
                        if (targetNickNames.Count > 0)
                        {
                            // The save runs whenever the target list holds anything, including
                            // nicknames that were already there. For example, with 5 existing
                            // nicknames and 3 source items that all failed, Count is 5, the list
                            // is saved, the task is reported Completed, and the method returns
                            // true.
                            ClientAppLogging.Log(string.Format("Saving {0} nicknames. ({1} nicknames captured from source).", targetNickNames.Count, sourceNickNames.Count), TraceEventType.Verbose);
                            targetNickNames.Save();
                            success = true;
                            UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);
                            UpdateProgress(string.Format(Resources.UpdateProgress_Saved_0_Autocomplete_Items, targetNickNames.Count), 1.0, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);
                        }
                        else if (namesFailed.Count == sourceNickNames.Count)
                        {
                            // Reached only with an empty target list. With 10 source items, of
                            // which 9 failed and 1 had an unknown type, namesFailed holds 9, so
                            // this branch is not taken and the summary branch below reports Failed
                            // instead.
                            ClientAppLogging.Log(string.Format("All {0} nicknames in emailData failed to add", sourceNickNames.Count), TraceEventType.Verbose);
                            UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);
                            UpdateProgress(string.Format("All {0} nicknames in emailData failed to add", namesFailed.Count), -1, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);
                        }
                        else {
                            // success stays false here as well; only the log and progress text
                            // differ from the previous branch.
                            ClientAppLogging.Log(string.Format("Of the {0} nicknames in emailData. {1} were skipped and {2} failed to add", sourceNickNames.Count, namesSkipped.Count, namesFailed.Count), TraceEventType.Verbose);
                            UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);
                            UpdateProgress(string.Format("Of the {0} nicknames in emailData. {1} were skipped and {2} failed to add", sourceNickNames.Count, namesSkipped.Count, namesFailed.Count), -1, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);
                        }
                    }
                    catch (Exception e)
                    {
                        // The reason is set before the checks below, so it stays set even when one
                        // of them then reports success.
                        failureReason = "Exception saving nicknames";
                        ClientAppLogging.Log(string.Format("Saving {0} Nicknames from emailData failed with exception", targetNickNames.Count), e, TraceEventType.Error);

                        // A failed save is still reported as a success when the target list holds
                        // more entries than the source had. For example, 120 target entries
                        // against 100 source items returns true, while exactly 100 does not.
                        if (targetNickNames.Count > sourceNickNames.Count)
                        {
                            ClientAppLogging.Log(string.Format("Declare success since the number of autocompletes in the target are at least as many as in the destination."), TraceEventType.Verbose);
                            success = true;
                            UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);
                            UpdateProgress(string.Format(Resources.UpdateProgress_Saved_0_Autocomplete_Items, targetNickNames.Count), 1.0, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);
                        }
                        else if (e.Message.Contains(@"process cannot access the file because it is being used"))
                        {
                            // Attempt to close Outlook to see if we can save the nicks and then reopen it.
                            try
                            {
                                // For a file-in-use error, Outlook is closed, the code waits ten
                                // seconds and saves the same list again. Outlook is reopened only
                                // after the retried save succeeds, because the reopen call follows
                                // it in the same try block.
                                ClientAppLogging.Log(string.Format("Closing Outlook to see if we can save the items from emailData"), TraceEventType.Verbose);

                                BravoTro.MigrationAssistant.Helpers.OutlookProcess.CloseOutlook(false, 35, 3);
                                Thread.Sleep(10000);
                                targetNickNames.Save();
                                success = true;
                                UpdateProgress(string.Format(Resources.UpdateProgress_Saved_0_Autocomplete_Items, targetNickNames.Count), 1.0, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);

                                UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);

                                ClientAppLogging.Log(string.Format("Reopening Outlook after saving the items from emailData"), TraceEventType.Verbose);
                                BravoTro.MigrationAssistant.Helpers.OutlookProcess.openOutlook(true, "");
                            }
                            catch (Exception e1)
                            {
                                // A failed retry leaves success false and the status as it was set
                                // before the save.
                                ClientAppLogging.Log(string.Format("Saving all {0} Nicknames failed after closing outlook", counterForLog), e1, TraceEventType.Error);
                                UpdateProgress(Resources.UpdateProgress_Autocomplete_Items_Transfer_Failed, -1, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);
                            }
                        }
                        else
                        {
                            // Any other save error reports failure, and the method returns false.
                            UpdateProgress(Resources.UpdateProgress_Autocomplete_Items_Transfer_Failed, -1, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors outside the per-item handling, such as reading the email data, the
                // address book or the target nicknames, land here. failureReason then holds the
                // full exception text, and success keeps its last value.
                failureReason = e.ToString();
                ClientAppLogging.Log("Unable to copy nicknames", e, TraceEventType.Error, 2000446);
                UpdateProgress(Resources.UpdateProgress_Autocomplete_Items_Transfer_Failed, -1, taskNumberAutocompletes, TOTAL_NUMBER_OF_MIGRATION_TASKS, incrementProgress: false, progressIsIntermediate: false);
            }
            return success;
        }

        /// <summary>
        /// Undoes the most recent Add by removing the entry at index Count. With an empty list
        /// nothing is removed and the count is only logged.
        /// </summary>
        private static void RemoveLastNickname(RDONicknames targetNickNames)
        {
            int count = targetNickNames.Count;
            if (count >= 1)
            {
                targetNickNames.Remove(count);
            }
            else 
            {
                ClientAppLogging.Log(string.Format("Target Nick names index count was {0}", count), TraceEventType.Verbose);
            }
        }
    }
}
