/*
 * Copies, cleans and logs the Outlook autocomplete (nickname) list of a Redemption session. The
 * cleanup removes Exchange-type entries whose address lacks "o=exchangelabs" and saves the list
 * only if something was removed. The logging writes the list of a profile's autocomplete entries,
 * collapsing runs of identical lines. A separate step asks a helper to update the offline address
 * book cache. A wrapper around the autocomplete copy retries it once when the first attempt
 * reports a failure while saving nicknames.
 */
using GALLANIX.Common.Types;
using GALLANIX.RALDEZO.Common;
using Domain;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {

        #region Autcomplete

        /// <summary>
        /// Returns true once at least one entry has been removed, even if the later Save throws,
        /// because the flag is set before the save and the catch does not reset it.
        /// </summary>
        private bool CleanLegacyDNEntriesFromAutocomplete(Redemption.RDONicknames nickNames, Redemption.RDOSession session)
        {
            bool ret = false;

            try
            {
                // Walks from Count down to 1 so that Remove(i) only shifts items already visited.
                // For example, with 3 items, removing item 3 leaves items 1 and 2 at their
                // indexes.
                for (int i = nickNames.Count; i > 0; i--)
                {
                    RDONickName item = nickNames.Item(i);
                    if (item.AddressType == "EX")
                    {
                    }

                    // Items whose address entry cannot be resolved come back as null and are left
                    // in the list.
                    RDOAddressEntry addressEntry = SafeGetAddressEntry(item);
                    if (addressEntry != null)
                    {
                        // Lowercasing makes the marker check case-insensitive, so an address
                        // containing "/O=ExchangeLabs/" counts as a match and the entry is kept.
                        if (addressEntry.Type == "EX" && !addressEntry.Address.ToLower().Contains("o=exchangelabs"))
                        {
                            BravoTro.MigrationAssistant.Helpers.Logging.ClientAppLogging.Log(string.Format("CleanLegacyDNEntriesFromAutocomplete found a non-Office 365 Exchange Address entry for Name: '{0}' Entry Address: '{1}' Alias: '{2}' SMTPAddress: '{3}' Type: {4} ({5})", new object[]
							{
								addressEntry.Name,
								addressEntry.Address,
								addressEntry.Alias,
								addressEntry.SMTPAddress,
								addressEntry.Type,
								item.AddressType
							}), TraceEventType.Verbose, 0);

                            // Reads the same entry again by EntryID, bypassing the cache, only to
                            // log whether the uncached address differs. Neither outcome changes
                            // the removal below.
                            RDOAddressEntry addressEntry2 = ((IRDOSession)session).GetAddressEntryFromID(addressEntry.EntryID, Common.Constants.ADDRESS_ENTRY.MAPI_BEST_ACCESS + Common.Constants.ADDRESS_ENTRY.MAPI_NO_CACHE);

                            if (addressEntry2 != null)
                            {
                                if (!string.Equals(addressEntry2.Address, addressEntry.Address, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    BravoTro.MigrationAssistant.Helpers.Logging.ClientAppLogging.Log(string.Format("A different address was found via MAPI_NO_CACHE for Name: '{0}' Entry Address: '{1}' Alias: '{2}' SMTPAddress: '{3}' Type: {4}", new object[]
									{
										addressEntry2.Name,
										addressEntry2.Address,
										addressEntry2.Alias,
										addressEntry2.SMTPAddress,
										addressEntry2.Type
									}), TraceEventType.Verbose, 0);
                                }
                            }
                            else
                            {
                                // could not find that address
                                BravoTro.MigrationAssistant.Helpers.Logging.ClientAppLogging.Log(string.Format("Address entry was not found via MAPI_NO_CACHE.", new object[]
								{

								}), TraceEventType.Verbose, 0);
                            }

                            // The entry is removed whether the uncached lookup found it, matched
                            // it or returned null.
                            nickNames.Remove(i);
                            ret = true;
                        }
                    }
                }
                // Saving only when the list changed avoids rewriting an unchanged autocomplete
                // list.
                if (ret)
                {
                    nickNames.Save();
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop, and entries not yet visited stay untouched.
                // Removals already made are not saved when the failure happens before Save.
                BravoTro.MigrationAssistant.Helpers.Logging.ClientAppLogging.Log("Exception in CleanExchangeEntriesFromAutocomplete", ex, TraceEventType.Error, 7575757);
            }

            return ret;
        }

        /// <summary>
        /// Resolves the profile's nicknames and hands them to the static overload. Lookup or
        /// logging failures are logged rather than thrown to the caller.
        /// </summary>
        private void LogCurrentAutocompleteItems(Redemption.RDOSession session)
        {
            try
            {
                Redemption.RDONicknames targetNicknames = GetNickNamesForProfile(session);
                LogCurrentAutocompleteItems(targetNicknames, session.ProfileName);
            }
            catch (Exception ex)
            {
                BravoTro.MigrationAssistant.Helpers.Logging.ClientAppLogging.Log("Exception in LogCurrentAutocompleteItems", ex, TraceEventType.Error, 7575757);
            }
        }

        /// <summary>
        /// Consecutive identical lines are logged only once. The count of skipped duplicates is
        /// written before the next different line. For example, A, A, A, B logs A, then "Skipped 2
        /// repeats of last entry", then B.
        /// </summary>
        static private void LogCurrentAutocompleteItems(Redemption.RDONicknames targetNickNames, string profileName)
        {
            string lastNickypoo = "";
            int repeats = 0;
            BravoTro.MigrationAssistant.Helpers.Logging.ClientAppLogging.Log(string.Format("Beginning of List of current autocompletes in profile '{0}'", profileName), TraceEventType.Verbose, 0);
            foreach (RDONickName item in targetNickNames)
            {
                // Stays "N/A" when the item has no resolvable address entry, so the line is still
                // logged and compared.
                string AEString = "N/A";
                RDOAddressEntry addressEntry = MigrationEngine.RedemptionEngine.SafeGetAddressEntry(item);
                if (addressEntry != null)
                {
                    AEString = string.Format("'{0}' ({1}):'{2}'", addressEntry.Name, addressEntry.Type, addressEntry.Address);
                }
                string nickypoo = string.Format("'{0}' Type: {1} Address: '{2}' SMTP: '{3}' AddressEntry: '{4}'", new object[]
				{
					item.DisplayAs,
					item.AddressType,
					item.Address,
					item.SMTPAddress,
					AEString
				});

                // The comparison uses the whole formatted line, so entries that differ only in a
                // field not printed here count as repeats.
                if (lastNickypoo == nickypoo)
                {
                    repeats++;
                    continue;
                }

                if (repeats > 0)
                {
                    ClientAppLogging.Log(string.Format("Skipped {0} repeats of last entry", repeats), TraceEventType.Verbose, 0);
                }
                repeats = 0;
                ClientAppLogging.Log(nickypoo, TraceEventType.Verbose, 0);
                lastNickypoo = nickypoo;
            }
            ClientAppLogging.Log(string.Format("End of List of current autocompletes in profile '{0}'", profileName), TraceEventType.Verbose, 0);
        }

        /// <summary>
        /// Delegates the cache update to the helper and logs any exception instead of letting it
        /// escape.
        /// </summary>
        private bool ClearOfflineAddressBook()
        {
            bool ret = false;

            try
            {
                OfficeHelper.ForceOfflineAddressBookCacheUpdate();

            }
            catch (Exception ex)
            {
                BravoTro.MigrationAssistant.Helpers.Logging.ClientAppLogging.Log("Exception in ClearOfflineAddressBook", ex, TraceEventType.Error, 7575757);
            }

            return ret;
        }

        /// <summary>
        /// Runs the copy once. Only the status "Exception saving nicknames" triggers a second run,
        /// which sets the retry flag and turns off both legacy-entry checks. Any other failure is
        /// returned without a retry.
        /// </summary>
        private bool CopyAutoCompleteItemsFromEmailDataWithRetry(RDOSession destinationSession, ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults, int taskNumberAutocompletes, bool withGAL = false, bool checkAddressBookForLegacyEntries = false, bool checkDestinationForLegacyEntries = false)
        {
            string statusMessage = "";
            bool retrytwiceprotectedchildproperties = false;
            bool ret = CopyAutoCompleteItemsFromEmailData(destinationSession, statistics, detailedMigrationResults, taskNumberAutocompletes, out statusMessage, withGAL, retrytwiceprotectedchildproperties, checkAddressBookForLegacyEntries, checkDestinationForLegacyEntries);

            // The status message is matched exactly, so changing that text in the copy method
            // would silently stop the retry.
            if (!ret && statusMessage == "Exception saving nicknames")
            {
                retrytwiceprotectedchildproperties = true;
                ret = CopyAutoCompleteItemsFromEmailData(destinationSession, statistics, detailedMigrationResults, taskNumberAutocompletes, out statusMessage, withGAL, retrytwiceprotectedchildproperties, false, false);
            }

            return ret;
        }
        #endregion
    }
}
