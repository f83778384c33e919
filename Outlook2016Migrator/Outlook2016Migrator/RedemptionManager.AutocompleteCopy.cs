/*
 * Copies autocomplete nickname entries from persisted email data into the destination Outlook
 * profile through a Redemption session. It can first check the address book and the existing
 * destination nicknames for legacy Exchange entries, and it erases the existing nicknames only
 * when the address book passed its check. Each captured item is added by type. Exchange items are
 * matched in the GAL by name, then in the address book by name and SMTP address, and otherwise are
 * added as a plain string that is checked and possibly withdrawn. SMTP and ITEM entries are added
 * as strings. The collection is then saved, with a retry after closing Outlook when the file is
 * locked, and statistics, detailed results and progress are updated along the way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GALLANIX.Common.Types;
using MigrationEngine;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;

namespace Outlook2016Migrator
{
    public partial class RedemptionManager
    {
        /// <summary>
        /// Returns true when the items were saved, when the email data held no items, or when a
        /// failed save still leaves more destination nicknames than source items; otherwise false,
        /// with failureReason set on the exception paths. withGAL enables both the GAL and
        /// address-book lookups for EX items, incrementalSave saves after every item, and the two
        /// check flags turn on the legacy-address scans of the address book and the destination
        /// nicknames.
        /// </summary>
        private bool CopyAutoCompleteItemsFromEmailData(
            Redemption.RDOSession destinationSession, ClientMigrationStatistics statistics,
            DetailedResults detailedMigrationResults, int taskNumber, out string failureReason,
            bool withGAL = false, bool incrementalSave = false, bool checkAddressBookForLegacyEntries = false, bool checkDestinationForLegacyEntries = false)
        {
            // The status starts as Failed so that an early exit or a caught exception leaves it
            // that way; only the success branches below overwrite it with Completed.
            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);
            var result = false;
            var createdMatchingEntry = false;
            // Stays true unless the address book holds legacy entries; it only gates the clearing
            // of existing nicknames further down.
            var safeToSave = true;
            
            if (checkAddressBookForLegacyEntries)
            {
                // Progress values on this task run from 0.1 for the checks, through 0.2–0.9 while
                // adding, to 0.95 and 1.0 at the end; -1.0 is passed on every failure path.
                if (showMoreDetailedProgress) UpdateProgress(string.Format(Resources.UpdateProgress_Checking_addressbook_for_legacy_exchange_addresses), 0.1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                if (_redemptionHelper.AreThereLegacyExchangeEntriesInAddressBook(destinationSession ))
                {
                    failureReason = string.Format("Current Default Address Book contains Legacy Exchange Entries");
                    ClientAppLogging.Log(failureReason, TraceEventType.Verbose);
                    safeToSave = false;
                }
            }
            else
            {
                ClientAppLogging.Log(string.Format("Skipping Check for legacy exchange addresses in addressbook" ), TraceEventType.Verbose);
            }
            // Assigned before the try block so the out parameter has a value on every return path,
            // including when the outer catch runs.
            failureReason = "";

            // Holds the nicknameEntry of every item that produced at least one added entry; an
            // item matching several recipients appears once per recipient.
            var coveredAddresses    = new List<string>();
            // Holds items whose added entry was withdrawn as possibly legacy, plus items whose
            // processing threw outside the per-case handlers; its count is compared with the
            // source count when nothing is left to save.
            var problemAddresses    = new List<string>();
            var ignoredAddresses    = new List<string>();
            try
            {
              
                var ab          = destinationSession.AddressBook;    
                var gal         = destinationSession.AddressBook.GAL;
                // Without a GAL, EX items skip both the GAL and the address-book lookups, because
                // the address-book fallback sits inside the same withGAL branch, and go straight
                // to the plain-string add.
                if (gal == null)
                {
                    withGAL = false;
                }
                ClientAppLogging.Log("Begin Autocomplete item migration from emailData "+(withGAL?"with GAL":"without GAL"),TraceEventType.Verbose);

                var emailData = PersistedClientData.GetEmailData();
                ClientAppLogging.Log(string.Format("Load source and destination nicknames"), TraceEventType.Verbose);
                var autocompleteItems = emailData.AutocompleteItems;

                ClientAppLogging.Log(string.Format("Found '{0}' nicknames in emailData", autocompleteItems.Count ), TraceEventType.Verbose);
                // Set optimistically here and reset to false only when the capture recorded an
                // error reason.
                statistics.AutocompleteItemsCaptured = true;


                // A recorded capture error takes precedence over the item count: the step fails
                // with zeroed statistics even if some items are present.
                if (!string.IsNullOrEmpty(emailData.AutocompleteErrorReason))
                {
                    failureReason = string.Format("No nicknames captured in emailData. Reason: {0}", emailData.AutocompleteErrorReason);
                    statistics.AutocompleteItemsCaptured = false;
                    ClientAppLogging.Log(failureReason, TraceEventType.Verbose);
                    result = false;
                    statistics.NumberOfAutocompleteItemsInSource = 0;
                    statistics.NumberOfAutocompleteItemsCopied   = 0;
                    DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);
                    if (showMoreDetailedProgress) UpdateProgress(Resources.UpdateProgress_Checking_addressbook_for_legacy_exchange_addresses,-1.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
                else if (autocompleteItems.Count == 0)
                {              
                    failureReason = string.Format("No nicknames in emailData");
                    ClientAppLogging.Log(failureReason, TraceEventType.Verbose);
                    result = true;
                    statistics.NumberOfAutocompleteItemsInSource = 0;
                    statistics.NumberOfAutocompleteItemsCopied   = 0;
                    DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);
                }
                else
                {
                    // Every addition below goes into this destination collection; nothing is
                    // written to the profile until Save is called, either per item or once at the
                    // end.
                    var nicknames = _redemptionHelper.GetNickNamesForProfile(destinationSession);

                    // Both branches only log; the comparison has no effect on what is copied.
                    if (nicknames.Count >= autocompleteItems.Count)
                    { 
                        ClientAppLogging.Log(string.Format("Found '{0}' nicknames in target. At least as many as in source.", nicknames.Count), TraceEventType.Verbose);                      
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Found '{0}' nicknames in target", nicknames.Count), TraceEventType.Verbose);
                    }
                    if (checkDestinationForLegacyEntries)
                    {
                        if (showMoreDetailedProgress) UpdateProgress(string.Format(Resources.UpdateProgress_Checking_existing_autocomplete_items_for_legacy_exchange_addresses), 0.1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        var thereAreLegacyDNEntriesInAutocomplete = _redemptionHelper.AreThereLegacyDNEntriesInAutocomplete(nicknames, destinationSession);
                        // Existing nicknames are erased only when legacy DN entries are found and
                        // the address-book check did not flag legacy entries. A skipped
                        // address-book check leaves safeToSave true, so clearing can still happen.
                        if (safeToSave && thereAreLegacyDNEntriesInAutocomplete)
                        {
                            if (showMoreDetailedProgress) UpdateProgress(string.Format(Resources.UpdateProgress_Erasing_existing_autocomplete_items_because_of_legacy_exchange_addresses), 0.15, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            _redemptionHelper.ClearAutocompleteItems(nicknames, destinationSession.ProfileName);
                        }
                        else
                        {
                            ClientAppLogging.Log(string.Format("No legacy addresses were found in target", nicknames.Count), TraceEventType.Verbose);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Skipping Check for LegacyDNEntriesInAutocomplete in destination", nicknames.Count), TraceEventType.Verbose);
                    }
                    statistics.NumberOfAutocompleteItemsInSource = autocompleteItems.Count;
                    statistics.NumberOfAutocompleteItemsCopied = 0;
                    // subtotaledItemCount counts additions since the last subtotal log line, while
                    // itemsAdded is the running total used for statistics and progress.
                    var subtotaledItemCount = 0;
                    var itemsAdded = 0;
 
                    foreach (var autocomplete_item in autocompleteItems)
                    {
                        // Computed outside the per-item try, so an exception here is not handled
                        // per item; it ends the loop and lands in the outer catch with result
                        // still false.
                        var nicknameEntry = autocomplete_item.nicknameEntry();
                        try
                        {       
                            // Unknown types are only logged; they are neither counted nor added to
                            // problemAddresses.
                            switch (autocomplete_item.Type)
                            {
                                case "EX":
                                    // Reset for each EX item so that a match from an earlier item
                                    // cannot suppress the fallbacks for this one.
                                    createdMatchingEntry = false;
                                    if (withGAL)
                                    {
                                        if (!string.IsNullOrEmpty(autocomplete_item.Name))
                                        {
                                            // Every recipient the name resolves to is added, so
                                            // one source item can yield several entries. For
                                            // example, two GAL matches raise itemsAdded by 2 and
                                            // put the same nicknameEntry into coveredAddresses
                                            // twice.
                                            var res = _redemptionHelper.SafeResolveNameExInGAL (gal, autocomplete_item.Name);
                                            if (res != null)
                                            {
                                                var recip = res.GetFirst();
                                                while (recip != null)
                                                {
                                                    // A match whose name differs from the source name is
                                                    // still added; the mismatch is only logged as a
                                                    // warning.
                                                    if (!recip.Name.Equals(autocomplete_item.Name, StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        ClientAppLogging.Log(string.Format("Warning matched GAL Exchange entry Name: {0} with Source Name: {1}",
                                                            recip.Name,
                                                            autocomplete_item.Name), TraceEventType.Verbose);
                                                    }
                                                    try
                                                    {
                                                        // A failure on one recipient is logged and the loop
                                                        // moves on to the next; createdMatchingEntry becomes
                                                        // true only if at least one add succeeds.
                                                        var nn = nicknames.Add(recip);
                                                        subtotaledItemCount++;
                                                        itemsAdded++;
                                                        coveredAddresses.Add(nicknameEntry);
                                                        createdMatchingEntry = true;
                                                        ClientAppLogging.Log(string.Format(
                                                            "Added GAL Exchange entry (Name) for Name: {0} Entry Address: {1} Alias: {2} SMTPAddress: {3} Type: {4}",
                                                            recip.Name,
                                                            recip.Address,
                                                            recip.Alias,
                                                            recip.SMTPAddress,
                                                            recip.Type), TraceEventType.Verbose);
                                                    }
                                                    catch (Exception exEntryAdd) 
                                                    {
                                                        ClientAppLogging.Log(string.Format(
                                                            "Exception adding matching GAL Exchange entry (Name) for Name: {0} Entry Address: {1} Alias: {2} SMTPAddress: {3} Type: {4}",
                                                            recip.Name,
                                                            recip.Address,
                                                            recip.Alias,
                                                            recip.SMTPAddress,
                                                            recip.Type), exEntryAdd, TraceEventType.Error);
                                                    }
                                                recip = res.GetNext();
                                                }
                                            }
                                        }
                                        // The address-book lookup runs only when no GAL recipient
                                        // was added and the source item has an SMTP address; it
                                        // resolves by both name and SMTP address.
                                        if (!createdMatchingEntry)
                                        {
                                            if (ab != null)
                                            {
                                                if (!string.IsNullOrEmpty(autocomplete_item.SMTPAddress))
                                                {
                                                    var abResult = _redemptionHelper.SafeResolveNameExInAddressBook(ab, autocomplete_item.Name, autocomplete_item.SMTPAddress);
                                                    if (abResult != null)
                                                    {
                                                        var addressEntry = abResult.GetFirst();
                                                        while (addressEntry != null)
                                                        {
                                                            // A name mismatch only produces a warning, and the
                                                            // address-book entry is inserted in place of the
                                                            // source name because the SMTP address matched.
                                                            if (!(string.IsNullOrEmpty(autocomplete_item.Name)) && !_redemptionHelper.SafeNamesMatch(autocomplete_item.Name, addressEntry.Name))
                                                            {
                                                                ClientAppLogging.Log(string.Format("Warning: Inserting Exchange AddressBook entry Name: '{0}' in place of Source Name: '{1}' with same SMTP Address'{2}'", addressEntry.Name, autocomplete_item.Name, autocomplete_item.SMTPAddress), TraceEventType.Verbose);
                                                            }
                                                            try
                                                            {
                                                                var nn = nicknames.Add(addressEntry);
                                                                subtotaledItemCount++;
                                                                itemsAdded++;
                                                                coveredAddresses.Add(nicknameEntry);
                                                                createdMatchingEntry = true;
                                                                ClientAppLogging.Log(string.Format("Add GAL address for '{0}' Entry Address: '{1}' Alias: {2} Type: '{3}'",
                                                                    addressEntry.Name,
                                                                    addressEntry.Address,
                                                                    addressEntry.Alias,
                                                                    addressEntry.Type), TraceEventType.Verbose);
                                                            }
                                                            catch (Exception exEntryAdd)
                                                            {
                                                                ClientAppLogging.Log(String.Format(
                                                                    "Exception 0 adding GAL address for '{0}' Entry Address: {1} Alias: {2} Type: {3}",
                                                                    addressEntry.Name,
                                                                    addressEntry.Address,
                                                                    addressEntry.Alias,
                                                                    addressEntry.Type), exEntryAdd, TraceEventType.Error);
                                                            }
                                                        // Each address entry is released before GetNext
                                                        // fetches the next one, and the result set is
                                                        // released after the loop.
                                                        _redemptionHelper.SafeReleaseComObject(addressEntry);
    
                                                        addressEntry = abResult.GetNext();
                                                        }

                                                        _redemptionHelper.SafeReleaseComObject(abResult);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // The last fallback for EX items, and the only path for them
                                    // when withGAL is false: the entry is added as a plain string,
                                    // then inspected to see what it resolved to.
                                    if (!createdMatchingEntry)
                                    {
                                        try
                                        {
                                            var entryAdded = false;
                                            ClientAppLogging.Log(string.Format("Add entry for '{0}' Name: '{1}' SMTP Address: '{2}' as SMTP '{3}'", autocomplete_item.Type, autocomplete_item.Name, autocomplete_item.SMTPAddress, nicknameEntry), TraceEventType.Verbose);
                                            // entryAdded tracks whether the new nickname survives
                                            // the check below, because the add itself succeeds
                                            // before the verification can reject it.
                                            var addedNickname = nicknames.Add(nicknameEntry);
                                            entryAdded = true;
                                            var addedAddressEntry = _redemptionHelper.SafeGetAddressEntry(addedNickname);
                                            if (addedAddressEntry != null)
                                            {
                                                // An address containing "o=" is treated as
                                                // X.500-style. It is kept only when it contains
                                                // "o=ExchangeLabs"; any other organisation value
                                                // causes the entry to be withdrawn. Addresses
                                                // without "o=" are kept as non-X.500.
                                                if (addedAddressEntry.Address.Contains("o="))
                                                {
                                                    if (addedAddressEntry.Address.Contains("o=ExchangeLabs"))
                                                    {
                                                        ClientAppLogging.Log(string.Format("Verified that added entry for '{0}' Name: '{1}' SMTP Address: '{2}' has ExchangeLabs AddressEntry: '{3}'", addedAddressEntry.Type, addedNickname.Name, addedNickname.SMTPAddress, addedAddressEntry.Address), TraceEventType.Verbose);
                                                    }
                                                    else
                                                    {
                                                        ClientAppLogging.Log(string.Format("Removing added entry for '{0}' Name: '{1}' SMTP Address: '{2}' because it may have resolved to a legacy AddressEntry: '{3}'", addedAddressEntry.Type, addedNickname.Name, addedNickname.SMTPAddress, addedAddressEntry.Address), TraceEventType.Verbose);
                                                        // Assumes that the entry just added is the last one
                                                        // in the collection, so removing the last nickname
                                                        // undoes this add.
                                                        _redemptionHelper.RemoveLastNickname(nicknames);
                                                        problemAddresses.Add(nicknameEntry);
                                                        entryAdded = false;
                                                    }
                                                }
                                                else
                                                {
                                                    ClientAppLogging.Log(string.Format("Verified that added entry for '{0}' Name: '{1}' SMTP Address: '{2}' has Non-X.500 AddressEntry: '{3}'", addedAddressEntry.Type, addedNickname.Name, addedNickname.SMTPAddress, addedAddressEntry.Address), TraceEventType.Verbose);
                                                }
                                            }
                                            else
                                            {
                                                ClientAppLogging.Log(string.Format("Added entry for '{0}' Name: '{1}' SMTP Address: '{2}' has no address entry", autocomplete_item.Type, addedNickname.Name, addedNickname.SMTPAddress), TraceEventType.Verbose);
                                            }
                                            // Counters and coveredAddresses are updated only when
                                            // the entry was kept; a withdrawn entry is recorded
                                            // only in problemAddresses.
                                            if (entryAdded)
                                            {
                                                subtotaledItemCount++;
                                                itemsAdded++;
                                                coveredAddresses.Add(nicknameEntry);
                                            }
                                        }
                                        catch (Exception ex3)
                                        {
                                            // Caught inside the case, so a failing plain-string
                                            // add is logged but does not reach the outer per-item
                                            // catch that fills problemAddresses.
                                            ClientAppLogging.Log(String.Format("Exception 5 adding EX Entry as SMTP {0}", nicknameEntry), ex3, TraceEventType.Error);
                                        }
                                    }
                                    
                                    break;

                                case "SMTP":
                                case "ITEM":
                                    try
                                    {
                                        ClientAppLogging.Log(string.Format("Add entry for '{0}' Name: '{1}' SMTP Address: '{2}' as SMTP '{3}'", autocomplete_item.Type, autocomplete_item.Name, autocomplete_item.SMTPAddress, nicknameEntry), TraceEventType.Verbose);
                                        // SMTP and ITEM entries are added as strings with no
                                        // address-entry verification.
                                        nicknames.Add(nicknameEntry);
                                        subtotaledItemCount++;
                                        itemsAdded++;
                                        coveredAddresses.Add(nicknameEntry);
                                    }
                                    catch (Exception ex3)
                                    {
                                        ClientAppLogging.Log(String.Format("Exception 5 adding SMTP String Entry {0}", nicknameEntry), ex3, TraceEventType.Error);
                                    }
                                    break;

                                default:
                                    ClientAppLogging.Log(String.Format("Email data autocomplete item {0} has unknown type {1}", nicknameEntry, autocomplete_item.Type), TraceEventType.Error);
                                    break;
                            }
                            // Checked once per item, so an item with several GAL matches can push
                            // the count past 50. For example, 49 plus 2 gives 51, which is logged
                            // and then reset to 0 rather than 1.
                            if (subtotaledItemCount >= 50)
                            {
                                ClientAppLogging.Log(String.Format("Subtotal nicknames = {0}", itemsAdded), TraceEventType.Verbose);
                                subtotaledItemCount = 0;
                            }
                            // Maps the share of items added into the 0.2–0.9 band. For example, 50
                            // of 100 gives 0.5 × 0.7 + 0.2 = 0.55. Because itemsAdded can exceed
                            // the source count, the value is capped at 0.9.
                            var progressIncrement = (double)itemsAdded / (double)autocompleteItems.Count;
                            var updated_progress = Math.Min(0.9,(progressIncrement * 0.7) + 0.2);
                            if (showMoreDetailedProgress) UpdateProgress(String.Format(Resources.UpdateProgress_Added_Autocomplete_Item_0_1, itemsAdded, nicknameEntry), updated_progress, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, true);
                        }
                        catch (Exception ex2)
                        {
                            // Catches exceptions thrown inside the switch handling or the progress
                            // update that were not handled per case, and records the item as a
                            // problem before moving on.
                            problemAddresses.Add(nicknameEntry);
                            ClientAppLogging.Log(string.Format("Exception 4 Adding '{0}' DisplayAs: '{1}' Description: '{2}'", autocomplete_item.Name, autocomplete_item.SMTPAddress, nicknameEntry), ex2, TraceEventType.Error, 2000446);
                        }
                        // With incremental saving, each item is committed right away. When a save
                        // throws, the last entry in the collection is assumed to be the cause and
                        // is removed; this removal does not update the counters or
                        // problemAddresses.
                        if (incrementalSave)
                        {
                            try
                            {
                                nicknames.Save();
                                var cc = nicknames.Count;
                                // Indexes the collection as 1-based, so Item(Count) is the most
                                // recently added entry.
                                var sample_nickname = nicknames.Item(cc);
                                ClientAppLogging.Log(string.Format("Saved '{0}' items. Last one with values '{1}':'{2}'", cc, sample_nickname.Name, sample_nickname.SMTPAddress), TraceEventType.Verbose);
                            }
                            catch (Exception)
                            {
                                var cutoff_mark = nicknames.Count;
                                ClientAppLogging.Log(string.Format("Save items failed after item# {0} was added", cutoff_mark), TraceEventType.Verbose);
                                try 
                                {
                                    var bad_item = nicknames.Item(cutoff_mark);

                                    ClientAppLogging.Log(string.Format("Remove item# '{0}' with values '{1}':'{2}'", cutoff_mark, bad_item.Name, bad_item.SMTPAddress), TraceEventType.Verbose);

                                    // Removes by the current Count, which equals cutoff_mark
                                    // because nothing has changed the collection since that value
                                    // was read.
                                    nicknames.Remove(nicknames.Count);
                                    ClientAppLogging.Log(string.Format("Removed item# '{0}'", cutoff_mark), TraceEventType.Verbose);
                                }
                                catch (Exception )
                                {
                                    ClientAppLogging.Log(string.Format("Failed to remove item# '{0}'", cutoff_mark), TraceEventType.Verbose);
                                }
                            }
                        }

                        // Releases the item after processing, whether it was added, withdrawn or
                        // failed.
                        _redemptionHelper.SafeReleaseComObject(autocomplete_item);
                    }
                    // Reports additions, not source items, so with multi-recipient GAL matches
                    // this can exceed NumberOfAutocompleteItemsInSource.
                    statistics.NumberOfAutocompleteItemsCopied = itemsAdded;
                    if (showMoreDetailedProgress) UpdateProgress(String.Format(Resources.UpdateProgress_Added_0_Autocomplete_Items, itemsAdded), 0.95, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                    try
                    {
                        // The count includes nicknames that were already in the destination and
                        // were not cleared. The final save therefore runs, and succeeds, whenever
                        // the target holds any entries, even if every new item failed.
                        if (nicknames.Count > 0)
                        {
                            ClientAppLogging.Log(string.Format("Saving {0} nicknames. ({1} nicknames captured from source).", nicknames.Count, autocompleteItems.Count), TraceEventType.Verbose);

                            nicknames.Save();
   
                            result = true;
                            
                                    
                            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);
                            // Not gated by showMoreDetailedProgress, so completion is always
                            // reported.
                            UpdateProgress(String.Format(Resources.UpdateProgress_Saved_0_Autocomplete_Items, nicknames.Count), 1.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        }
                        else if (problemAddresses.Count == autocompleteItems.Count)
                        {
                            ClientAppLogging.Log(string.Format("All {0} nicknames in emailData failed to add", autocompleteItems.Count), TraceEventType.Verbose);
                           
                            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);
                            UpdateProgress(string.Format("All {0} nicknames in emailData failed to add", problemAddresses.Count), -1.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        }
                        else

                        {
                            ClientAppLogging.Log(string.Format("Of the {0} nicknames in emailData. {1} were skipped and {2} failed to add", autocompleteItems.Count, ignoredAddresses.Count, problemAddresses.Count ), TraceEventType.Verbose);
                           
                            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);
                            UpdateProgress(string.Format("Of the {0} nicknames in emailData. {1} were skipped and {2} failed to add", autocompleteItems.Count, ignoredAddresses.Count, problemAddresses.Count ), -1.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        }
                    }
                    catch (Exception ex)
                    {
                        
                        failureReason = "Exception saving nicknames";
                        ClientAppLogging.Log(String.Format("Saving {0} Nicknames from emailData failed with exception", nicknames.Count), ex, TraceEventType.Error);           

                        // Strictly greater than the source count. For example, 120 entries against
                        // 100 source items is declared a success even though Save threw, while 100
                        // against 100 falls through to the checks below.
                        if (nicknames.Count > autocompleteItems.Count)
                        {
                            ClientAppLogging.Log(String.Format( "Declare success since the number of autocompletes in the target are at least as many as in the destination."), TraceEventType.Verbose);
                            result = true;
                            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);
                            UpdateProgress(string.Format(Resources.UpdateProgress_Saved_0_Autocomplete_Items, nicknames.Count), 1.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);               
                        }
                        else if ( ex.Message.Contains("process cannot access the file because it is being used") ) 
                        {
                            try
                            {
                                ClientAppLogging.Log(String.Format("Closing Outlook to see if we can save the items from emailData"), TraceEventType.Verbose);
                                BravoTro.MigrationAssistant.Helpers.OutlookProcess.CloseOutlook(false, 35, 3);
                                Thread.Sleep(10*1000);
                                nicknames.Save();
                                result = true;
                                UpdateProgress(String.Format(Resources.UpdateProgress_Saved_0_Autocomplete_Items, nicknames.Count), 1.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);
                                
                                ClientAppLogging.Log(String.Format("Reopening Outlook after saving the items from emailData"), TraceEventType.Verbose);
                                BravoTro.MigrationAssistant.Helpers.OutlookProcess.openOutlook(true, "");
                            }
                            catch (Exception ex2)
                            {
                                ClientAppLogging.Log(String.Format("Saving all {0} Nicknames failed after closing outlook", subtotaledItemCount), ex2, TraceEventType.Error);
                                UpdateProgress(Resources.UpdateProgress_Autocomplete_Items_Transfer_Failed, -1.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            }
                        }
                        else 
                        {
                            UpdateProgress(Resources.UpdateProgress_Autocomplete_Items_Transfer_Failed, -1.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                // Covers failures outside the per-item and save handlers; failureReason gets the
                // full exception text. result keeps its current value, which is false unless a
                // success branch had already set it.
                failureReason = ex.ToString();
                ClientAppLogging.Log("Unable to copy nicknames", ex, TraceEventType.Error, 2000446);
                UpdateProgress(Resources.UpdateProgress_Autocomplete_Items_Transfer_Failed, -1.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }
            // result is true only on the empty-capture path, after a successful save, or in the
            // two recovery branches of the save exception handler.
            return result;
        }
   }
}
