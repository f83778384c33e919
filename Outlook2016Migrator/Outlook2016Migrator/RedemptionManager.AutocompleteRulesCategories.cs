/*
 * Migrates per-mailbox settings through Redemption RDO objects as part of the RedemptionManager
 * class: it reads autocomplete nicknames from a source session into EmailData, checks whether
 * Outlook already has a given profile loaded, records the default Deleted Items and Sent Items
 * folder IDs, copies inbox rule messages and categories between stores, and copies a few Exchange
 * calendar options. The rules, categories and calendar-options steps first mark their
 * DetailedResults entry Failed and only raise it to Completed when their success test passes, so
 * an exception partway through leaves Failed. Progress is reported through UpdateProgress with a
 * fraction from 0 to 1, or -1 when a step gives up. COM objects taken from Redemption are handed
 * to _redemptionHelper.SafeReleaseComObject once a loop or step is done with them.
 */
using GALLANIX.Common.Types;
using MigrationEngine;
using Redemption;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace Outlook2016Migrator
{
    public partial class RedemptionManager
    {
        #region Export Autocomplete
        /// <summary>
        /// Reads the source nicknames, filters and de-duplicates them into a new collection, and
        /// stores that collection on emailData only if it ends non-empty. Returns true when items
        /// were captured, when the source has none, or when the count matches the earlier capture;
        /// returns false for a null list, when every nickname was skipped, or on an exception.
        /// </summary>
        private bool CaptureAutocompleteItems(RDOSession sourceSession, EmailData emailData, int taskNumber)
        {
            var success = false;
            // Starts as "Unknown" so a path that neither succeeds nor throws (null list, or every
            // nickname skipped) still leaves a non-empty reason; success paths clear it and the
            // outer catch replaces it with the exception message.
            emailData.AutocompleteErrorReason = "Unknown";

            // Built fresh on each call and only assigned to emailData at the end when non-empty,
            // so items stored by an earlier capture survive a run that yields nothing.
            var autocompleteItems = new AutocompleteItemCollection();
            try
            {
                if (showMoreDetailedProgress)
                    UpdateProgress(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_Count_Autocomplete_Items_in_Source, .01, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                // Three sources are tried in turn: the session's nicknames, then those looked up
                // by profile name, then those of the default store; each later lookup runs only
                // when the previous one reported a Count of 0.
                RDONicknames nicknames = sourceSession.GetNicknames();
                if (nicknames.Count == 0)
                {
                    ClientAppLogging.Log(string.Format("No nicknames present on source session"), TraceEventType.Warning);

                    nicknames = sourceSession.GetNicknames(sourceSession.ProfileName);
                    if (nicknames.Count == 0)
                    {
                        ClientAppLogging.Log(string.Format("No nicknames present on source profile '{0}'", sourceSession.ProfileName), TraceEventType.Warning);

                        nicknames = sourceSession.GetNicknames(sourceSession.Stores.DefaultStore);
                        if (nicknames.Count == 0)
                        {
                            ClientAppLogging.Log(string.Format("No nicknames present on source profile '{0}' default store", sourceSession.ProfileName), TraceEventType.Warning);
                        }
                    }
                }
                // A null list leaves success false and the reason "Unknown", and reports progress
                // -1 with a count of 0.
                if (nicknames == null)
                {
                    ClientAppLogging.Log(string.Format("Source nicknames returned null"), TraceEventType.Warning);
                    UpdateProgress(string.Format(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_Reading_0_Autocomplete_Items_From_Source_Profile_1, 0, sourceSession.ProfileName), -1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
                else if (nicknames.Count == 0)
                {
                    ClientAppLogging.Log(string.Format("No nicknames present on source profile '{0}'", sourceSession.ProfileName), TraceEventType.Warning);
                    success = true; // should not have to worry about this again since we got nicknames and there were none
                    emailData.AutocompleteErrorReason = "";
                    UpdateProgress(string.Format(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_Reading_0_Autocomplete_Items_From_Source_Profile_1, 0, sourceSession.ProfileName), 1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
                else if (nicknames.Count == emailData.AutocompleteItems.Count)
                {
                    // The comparison is against the count stored on emailData by an earlier
                    // capture; equal counts skip the per-nickname loop entirely and keep the
                    // stored collection untouched, e.g. 40 nicknames now and 40 stored returns
                    // true without reading any entry.
                    ClientAppLogging.Log(string.Format("No change in number of captured autocomplete items. {0} nicknames were previously captured from profile '{1}'.", nicknames.Count, sourceSession.ProfileName), TraceEventType.Warning);
                    success = true; // should not have to worry about this again since we got the same number of nicknames
                    emailData.AutocompleteErrorReason = "";
                    UpdateProgress(string.Format(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_Reading_0_Autocomplete_Items_From_Source_Profile_1, nicknames.Count, sourceSession.ProfileName), 1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
                else
                {
                    // The count is read once so the loop bound and the final progress message use
                    // the same number.
                    var numberOfNicknames = nicknames.Count;
                    ClientAppLogging.Log(string.Format("Begin capture of {0} nicknames on source profile '{1}'", nicknames.Count, sourceSession.ProfileName), TraceEventType.Verbose);
                    if (showMoreDetailedProgress)
                        UpdateProgress(string.Format(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_Reading_0_Autocomplete_Items_From_Source_Profile_1, nicknames.Count, sourceSession.ProfileName), .01, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                    int capturedNicknames = 0;
                    int skippedNicknames = 0;
                    // Indexes run from 1 to Count inclusive, matching the 1-based indexing the
                    // collection is read with here.
                    for (int nickIndex = 1; nickIndex <= numberOfNicknames; nickIndex++)
                    {
                        RDONickName nickname = nicknames[nickIndex];
                        string type = nickname.AddressType;
                        // Holds the SMTP address resolved through the nickname's address entry; it
                        // feeds the skip and exception log lines, and for non-EX types it is also
                        // assigned to smtpAddress in the last fallback below.
                        string entrySMTPAddress = "";

                        try
                        {
                            // The inner try keeps a failed address-entry lookup from reaching the
                            // per-nickname catch, so the nickname still goes through the address
                            // fallbacks below.
                            if (type == "EX")
                            {
                                try
                                {
                                    RDOAddressEntry entry = _redemptionHelper.SafeGetAddressEntry(nickname);
                                    if (entry == null)
                                    {
                                        ClientAppLogging.Log(string.Format("This EX item does not have an address entry '{0}' '{1}'", nickname.Name, nickname.Address), TraceEventType.Verbose);
                                    }
                                    else
                                    {
                                        entrySMTPAddress = entry.SMTPAddress;
                                    }
                                }
                                catch
                                {
                                    ClientAppLogging.Log(string.Format("Exception checking for EX item address entry '{0}' '{1}'", nickname.Name, nickname.Address), TraceEventType.Verbose);
                                }
                            }

                            // MAPIPDL entries are counted as skipped and never added to the
                            // collection.
                            if (type == "MAPIPDL")
                            {
                                ClientAppLogging.Log(string.Format("Skipping MAPIPDL '{0}' '{1}'", nickname.Name, nickname.Address), TraceEventType.Verbose);
                                skippedNicknames++;
                            }
                            else
                            {
                                // The name is first stripped of its angle-bracket portion; if what
                                // remains still contains '@', an address extracted from it is kept
                                // in smtpAddr as a fallback for an unusable SMTPAddress.
                                string name = "";
                                string smtpAddr = "";
                                if (!string.IsNullOrEmpty(nickname.Name))
                                {
                                    name = nickname.Name;
                                    if (name.Contains("<"))
                                    {
                                        name = _redemptionHelper.EliminateGTBracketPortionFromName(name);
                                    }

                                    if (name.Contains("@"))
                                    {
                                        smtpAddr = _redemptionHelper.ExtractEmailAddressFromString(name);
                                    }
                                }

                                var smtpAddress = nickname.SMTPAddress;
                                if (String.IsNullOrEmpty(smtpAddress) || !smtpAddress.Contains("@"))
                                {
                                    if (!String.IsNullOrEmpty(smtpAddr))
                                    {
                                        smtpAddress = smtpAddr;
                                    }
                                }
                                else
                                {
                                    smtpAddress = smtpAddress.Trim();
                                }

                                // nickname.Address is taken whenever it is non-empty, even without
                                // '@'; such a value then falls into the address-entry lookup
                                // below.
                                if (String.IsNullOrEmpty(smtpAddress) || !smtpAddress.Contains("@"))
                                {
                                    if (!String.IsNullOrEmpty(nickname.Address))
                                    {
                                        smtpAddress = nickname.Address;
                                    }
                                }
                                else
                                {
                                    smtpAddress = smtpAddress.Trim();
                                }

                                // Last fallback. For EX nicknames the entry is looked up again but
                                // its address is not assigned, so an EX item keeps whatever came
                                // from the nickname fields.
                                if (String.IsNullOrEmpty(smtpAddress) || !smtpAddress.Contains("@"))
                                {
                                    if (type != "EX")
                                    {
                                        ClientAppLogging.Log(string.Format("This {3} item did not have an SMTPAddress '{0}' in the Name '{1}' or in the Address: {2}'", nickname.SMTPAddress, nickname.Name, nickname.Address, type), TraceEventType.Verbose);
                                    }

                                    try
                                    {
                                        RDOAddressEntry entry = _redemptionHelper.SafeGetAddressEntry(nickname);
                                        if (entry == null)
                                        {
                                            ClientAppLogging.Log(string.Format("This {2} item does not have an address entry '{0}' '{1}'", nickname.Name, nickname.Address, type), TraceEventType.Verbose);
                                        }
                                        else
                                        {
                                            if (type != "EX")
                                            {
                                                // The address is set on both variables so the
                                                // entry's address also appears in the skip and
                                                // exception log lines.
                                                smtpAddress = entrySMTPAddress = entry.SMTPAddress;
                                                ClientAppLogging.Log(string.Format("This {2} item has an address entry '{0}' '{1}'", entrySMTPAddress, nickname.Name, type), TraceEventType.Verbose);
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        ClientAppLogging.Log(string.Format("Exception checking for EX item address entry '{0}' '{1}'", nickname.Name, nickname.Address), TraceEventType.Verbose);
                                    }
                                }
                                else
                                {
                                    smtpAddress = smtpAddress.Trim();
                                }

                                // Only an empty address is skipped here; a non-empty value without
                                // '@' still reaches the domain and duplicate checks and can be
                                // captured.
                                if (String.IsNullOrEmpty(smtpAddress))
                                {
                                    ClientAppLogging.Log(string.Format("Skipping '{0}' '{1}'- with no address or SMTPAddress {2} {3}", type, name, nickname.SMTPAddress, entrySMTPAddress), TraceEventType.Verbose);
                                    skippedNicknames++;
                                }
                                else if (smtpAddress.ToLowerInvariant().EndsWith(".onmicrosoft.com"))
                                {
                                    ClientAppLogging.Log(string.Format("Skipping " + nickname.Name + " " + nickname.Address + " because it is onmicrosoft domain"), TraceEventType.Verbose);
                                    skippedNicknames++;
                                }
                                else if (_redemptionHelper.isAddressPresentInCollection(autocompleteItems, name, smtpAddress))
                                {
                                    ClientAppLogging.Log(string.Format("Skipping '{0}' '{1}'- redundant entry {2}", type, name, smtpAddress), TraceEventType.Verbose);
                                    skippedNicknames++;
                                }
                                else
                                {
                                    autocompleteItems.Add(new AutocompleteItem()
                                    {
                                        Type = type,
                                        Name = name,
                                        SMTPAddress = smtpAddress
                                    });
                                    capturedNicknames++;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception for a single nickname is logged and counted as
                            // skipped, so the remaining nicknames are still processed.
                            ClientAppLogging.Log(string.Format("Exception: Skipping '{0}' name: {1} SMTPAddress : {2} entrySMTPAddress: {3}", type, nickname.Name, nickname.SMTPAddress, entrySMTPAddress), e, TraceEventType.Error);
                            skippedNicknames++;
                        }

                        // Released on every path through the iteration, whether the nickname was
                        // captured, skipped or threw.
                        _redemptionHelper.SafeReleaseComObject(nickname);

                        // Only captured items move the bar; skipped ones do not. Example: 50
                        // captured of 100 gives 0.5 * 0.98 + 0.01 = 0.50, and all 100 captured
                        // gives 0.99, which Math.Min also caps at.
                        double percentCaptureComplete = capturedNicknames / (double)nicknames.Count;
                        double postedPercentCaptureComplete = Math.Min(.99, ((percentCaptureComplete * .98) + .01)); // show percent from 0 to 98 until we post and add latest count

                        if (showMoreDetailedProgress)
                            UpdateProgress(string.Format(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_List_Autocomplete_Item_0_1, capturedNicknames, nickname.Name), postedPercentCaptureComplete, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, true);
                    }

                    ClientAppLogging.Log(string.Format("Skipping {0} nicknames", skippedNicknames), TraceEventType.Verbose);

                    // When every nickname was skipped, success stays false and the reason stays
                    // "Unknown", yet the progress line below still reports 1.
                    if (autocompleteItems.Count > 0)
                    {
                        ClientAppLogging.Log(string.Format("Captured {0} nicknames", autocompleteItems.Count), TraceEventType.Verbose);
                        emailData.AutocompleteItems = autocompleteItems;
                        success = true;
                        emailData.AutocompleteErrorReason = "";
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Ended capture of names with none in collection"), TraceEventType.Warning);
                    }

                    UpdateProgress(string.Format(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_Reading_0_Autocomplete_Items_From_Source_Profile_1, numberOfNicknames, sourceSession.ProfileName), 1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
                // Reached after any of the four branches above; an exception before this point
                // skips the release and goes to the catch.
                _redemptionHelper.SafeReleaseComObject(nicknames);
            }
            catch (Exception e)
            {
                // On any unhandled exception the reason carries the exception message, an issue
                // report naming the profile is sent, progress is set to -1, and the method returns
                // false.
                ClientAppLogging.Log("Unable to capture nicknames: ", e, TraceEventType.Error, 2000446);

                emailData.AutocompleteErrorReason = "Unable to capture nicknames due to " + e.Message;

                var issueReport = new IssueReport("Autocomplete items could not be captured.", false);
                // In both branches a failure while adding the issue text is ignored, so the report
                // is still sent.
                if (e.Message.ToLower().Contains("invalid file signature"))
                {
                    try
                    {
                        issueReport.AddIssue(string.Format("Profile {0}. {1}", sourceSession.ProfileName, e.Message));
                    }
                    catch
                    {
                        //don't care right now
                    }
                }
                else
                {
                    try
                    {
                        issueReport.AddIssue(string.Format("Profile {0}. {1}", sourceSession.ProfileName, e.Message));
                    }
                    catch
                    {
                        //don't care right now
                    }
                }

                _communications.SendIssueReport(issueReport);

                UpdateProgress(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_Count_Autocomplete_Items_in_Source, -1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }

            return success;
        }
        #endregion

        #region Check of the current profile is already open in Outlook
        /// <summary>
        /// Returns true only when Outlook is running and the profile of its current session equals
        /// profileName (case-sensitive string comparison); connectionMode is written only in that
        /// case and left as passed in otherwise. Any exception is logged and the method returns
        /// false.
        /// </summary>
        public static bool IsProfileOpenInOutlook(string profileName, ref rdoExchangeConnectionMode connectionMode)
        {
            if (OutlookProcess.isOutlookOpen())
            {
                try
                {
                    // Test whether the requested profile is already open in Outlook
                    RDOSession session = RedemptionLoader.new_RDOSession();
                    ClientAppLogging.Log(string.Format("Attempt to access existing session in IsProfileOpenInOutlook"), TraceEventType.Verbose);

                    // Outlook's session MAPI object is handed to a new Redemption session so that
                    // ProfileName and ExchangeConnectionMode describe the profile Outlook has
                    // loaded.
                    Microsoft.Office.Interop.Outlook.Application outlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(typeof(Microsoft.Office.Interop.Outlook.Application));
                    session.MAPIOBJECT = outlook.Session.MAPIOBJECT;
                    if (session.ProfileName == profileName)
                    {
                        connectionMode = session.ExchangeConnectionMode;
                        ClientAppLogging.Log(string.Format("The profile '{0}' is currently open in Outlook {1}", profileName, connectionMode.ToString()), TraceEventType.Verbose);
                        return true;
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("The profile '{0}' currently open in Outlook does not match '{1}'", session.ProfileName, profileName), TraceEventType.Verbose);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    ClientAppLogging.Log(string.Format("Exception while attempting to access current profile in IsProfileOpenInOutlook."), e, TraceEventType.Error, 7575757);
                }
            }
            else
            {
                ClientAppLogging.Log(string.Format("Cannot access existing session in IsProfileOpenInOutlook"), TraceEventType.Verbose);
            }

            return false;
        }
        #endregion

        #region Preserve for validation
        /// <summary>
        /// Stores the entry IDs of the default Deleted Items and Sent Items folders. Both start as
        /// "-1" and keep it if their lookup fails; because the lookups share one try, a failure on
        /// Sent Items leaves Deleted Items set and Sent Items at "-1". Exceptions are swallowed.
        /// </summary>
        private void FindSpecialFolders(RDOSession session)
        {
            DeletedFolderID = "-1";
            SentFolderID = "-1";

            try
            {
                DeletedFolderID = session.GetDefaultFolder(rdoDefaultFolders.olFolderDeletedItems).EntryID;
                SentFolderID = session.GetDefaultFolder(rdoDefaultFolders.olFolderSentMail).EntryID;
            }
            catch (Exception)
            { }
        }
        #endregion

        #region Copy Rules
        /// <summary>
        /// Copies each hidden inbox message whose class is exactly "IPM.Rule.Message"
        /// (case-sensitive Equals) into a new hidden item in the destination inbox. The status goes
        /// to Completed only if every rule copied and nothing failed outside the loop;
        /// NumberOfRulesInSource counts every rule seen, NumberOfRulesCreated only those saved.
        /// </summary>
        private void CopyOutlookRules(RDOStore sourceStore, RDOExchangeMailboxStore destStore, ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults)
        {
            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Failed);
            bool success = true;

            try
            {
                RDOFolder inboxSource = sourceStore.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                RDOFolder inboxDestination = destStore.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);

                foreach (RDOMail source in inboxSource.HiddenItems)
                {
                    string messageClass = source.MessageClass;
                    if (messageClass.Equals("IPM.Rule.Message"))
                    {
                        statistics.NumberOfRulesInSource += 1;
                        // The rule name is used only in log lines; the subject stands in when the
                        // helper returns null or empty.
                        string ruleName = _redemptionHelper.GetRuleMessageName(source);
                        if (String.IsNullOrEmpty(ruleName))
                        {
                            ruleName = source.Subject;
                        }
                        string ruleInfo = source.ToString();
                        try
                        {
                            // A new hidden item is created, filled with CopyTo and saved; a
                            // failure at any of these steps marks the whole step failed but the
                            // loop goes on with the next rule.
                            RDOMail destination = inboxDestination.HiddenItems.Add("IPM.Rule.Message");
                            source.CopyTo(destination);
                            destination.Save();
                            statistics.NumberOfRulesCreated++;
                            ClientAppLogging.Log(string.Format("Add hidden message {0} {1}", messageClass, ruleName), TraceEventType.Verbose);
                        }
                        catch (Exception e)
                        {
                            success = false;
                            ClientAppLogging.Log(string.Format("Failed to migrate hidden message {0} {1}", messageClass, ruleName), e, TraceEventType.Error, 2000448);
                        }
                    }
                    // Every hidden item is released, whether or not it was a rule.
                    _redemptionHelper.SafeReleaseComObject(source);
                }
                _redemptionHelper.SafeReleaseComObject(inboxSource);
                _redemptionHelper.SafeReleaseComObject(inboxDestination);

            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Unable to copy rules", e, TraceEventType.Error, 2000449);
                success = false;
            }

            if (success)
            {
                DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Completed);
            }
        }
        #endregion

        #region Copy Categories
        /// <summary>
        /// Reads the source store's category list, picking the RDO store type from the store kind,
        /// adds each category to the destination, sets the destination default category by name,
        /// and saves the store. Status becomes Ignored when no source list could be read, Completed
        /// only when every add and the save succeeded, and stays Failed otherwise.
        /// </summary>
        private void CopyCategories(RDOStore sourceStore, RDOExchangeMailboxStore destStore, ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults)
        {
            bool success = false;
            bool categoryAddFailed = false;
            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Failed);

            RDOCategories sourceCategories = null;
            // Starts as skUnknown; if the helper leaves it unchanged the switch takes the default
            // branch, sourceCategories stays null, and the step ends Ignored.
            TxStoreKind sourceKind = TxStoreKind.skUnknown;
            string sourceStoreName = _redemptionHelper.SafeGetStoreNameAndKind(sourceStore, ref sourceKind);
            try
            {
                // PST, IMAP4 and Hotmail stores are read as RDOPstStore; primary, delegate
                // Exchange and EAS stores as RDOExchangeMailboxStore. A failed cast, an unlisted
                // kind or an exception all leave sourceCategories null.
                switch (sourceKind)
                {
                    case TxStoreKind.skPstAnsi:
                    case TxStoreKind.skPstUnicode:
                    case TxStoreKind.skIMAP4:
                    case TxStoreKind.skHotmail:
                        RDOPstStore source1 = sourceStore as RDOPstStore;
                        if (source1 != null)
                        {
                            sourceCategories = source1.Categories;
                        }
                        else
                        {
                            ClientAppLogging.Log(String.Format("Cannot access source {0} store kind: {1} as a RDOPstStore", sourceStoreName, (sourceKind).ToString()), TraceEventType.Warning);
                        }
                        break;
                    case TxStoreKind.skPrimaryExchangeMailbox:
                    case TxStoreKind.skDelegateExchangeMailbox:
                    case TxStoreKind.skEAS:
                        RDOExchangeMailboxStore source2 = sourceStore as RDOExchangeMailboxStore;
                        if (source2 != null)
                        {
                            sourceCategories = source2.Categories;
                        }
                        else
                        {
                            ClientAppLogging.Log(String.Format("Cannot access source {0} store kind: {1} as a RDOExchangeMailboxStore", sourceStoreName, (sourceKind).ToString()), TraceEventType.Warning);
                        }

                        break;
                    default:
                        ClientAppLogging.Log(String.Format("Cannot access source categories in store {0} store kind: {1}", sourceStoreName, (sourceKind).ToString()), TraceEventType.Warning);
                        break;
                }
            }
            catch (Exception)
            {
                ClientAppLogging.Log(String.Format("Cannot determine source categories in store {0} store kind: {1}", sourceStoreName, (sourceKind).ToString()), TraceEventType.Warning);
            }

            if (sourceCategories != null)
            {
                try
                {
                    RDOCategories destinationCategories = destStore.Categories;
                    foreach (RDOCategory category in sourceCategories)
                    {
                        // Counted before the add, so NumberOfCategoriesInSource includes
                        // categories that then fail to copy.
                        statistics.NumberOfCategoriesInSource++;
                        try
                        {
                            // A failing category is logged and keeps the step Failed; the
                            // remaining categories are still copied and the store saved.
                            destinationCategories.Add(category.Name, category.Color, category.ShortcutKey);
                            statistics.NumberOfCategoriesCreated++;
                            ClientAppLogging.Log(String.Format("Add category {0} with color {1} and shortcut {2}", category.Name, category.Color.ToString().Replace("olCategoryColor", ""), category.ShortcutKey.ToString().Replace("olCategoryShortcutKey", "")), TraceEventType.Verbose);
                        }
                        catch (Exception e)
                        {
                            // The category is released here before continue skips the release at
                            // the bottom of the loop, so each category is released exactly once on
                            // either path.
                            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Failed);
                            ClientAppLogging.Log(String.Format("Unable to migrate category '{0}'.", category.Name), e, TraceEventType.Error, 2000451);
                            _redemptionHelper.SafeReleaseComObject(category);
                            categoryAddFailed = true;
                            continue;
                        }

                        _redemptionHelper.SafeReleaseComObject(category);
                    }

                    // The default is matched by name against a fresh read of the destination
                    // categories, which includes those just added; the first match becomes the
                    // default and the loop stops without releasing it.
                    RDOCategory sourceDefaultCategory = sourceCategories.DefaultCategory;
                    if (sourceDefaultCategory != null)
                    {
                        string defaultCategoryName = sourceDefaultCategory.Name;
                        foreach (RDOCategory destinationCategory in destStore.Categories)
                        {
                            if (destinationCategory.Name == defaultCategoryName)
                            {
                                destStore.Categories.DefaultCategory = destinationCategory;
                                ClientAppLogging.Log(String.Format("Set category {0} as default", destinationCategory.Name), TraceEventType.Verbose);
                                break;
                            }
                            _redemptionHelper.SafeReleaseComObject(destinationCategory);
                        }
                        _redemptionHelper.SafeReleaseComObject(sourceDefaultCategory);
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("Source store had no default category"), TraceEventType.Verbose);
                    }

                    // Saved after the adds and the default choice; if Save throws, the catch below
                    // logs it and success stays false, so the step stays Failed.
                    destStore.Save();

                    // Completed requires that no single category add failed, even though the
                    // others were copied and the store saved.
                    success = !categoryAddFailed;
                    _redemptionHelper.SafeReleaseComObject(destinationCategories);
                }
                catch (Exception e)
                {
                    // Although the message names the default category, this catch covers the whole
                    // block: reading destination categories, the adds, the default choice and the
                    // save.
                    ClientAppLogging.Log(String.Format("Unable to set default category."), e, TraceEventType.Error, 2000453);
                }
                _redemptionHelper.SafeReleaseComObject(sourceCategories);
            }
            else
            {
                // Ignored replaces the Failed set at the start, marking that no source category
                // list was available rather than that copying failed.
                DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Ignored);
            }

            if (success)
            {
                DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Completed);
            }
        }

        #endregion

        #region Copy Calendar Options
        /// <summary>
        /// Returns the requested default folder of the destination store, or null after logging a
        /// warning if the lookup throws; the warning text mentions the Calendar folder whatever
        /// type was requested.
        /// </summary>
        private static RDOFolder SafeGetDefaultFolderOfType(RDOExchangeMailboxStore destStore, rdoDefaultFolders defaultFolderType)
        {
            try
            {
                RDOFolder exchangeCalendarFolder = destStore.GetDefaultFolder(defaultFolderType);
                return exchangeCalendarFolder;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log(String.Format("Unable to get default Calendar folder."), e, TraceEventType.Warning);
                return null;
            }
        }

        /// <summary>
        /// Copies AutoAccept, the two AutoDecline options and PublishMonths in three independent
        /// try blocks, so one failing block does not stop the others. The step is marked Completed
        /// if any block reaches its success line, e.g. AutoAccept throwing while PublishMonths
        /// copies still gives Completed.
        /// </summary>
        private static void CopyExchangeCalendarOptions(RDOExchangeMailboxStore sourceStore, RDOExchangeMailboxStore destStore, DetailedResults detailedMigrationResults)
        {
            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", WebServiceConstants.Actions.ActionStatus.Failed);

            bool success = false;

            RDOCalendarOptions destCalendarOptions = destStore.CalendarOptions;

            // When the destination has no calendar options, nothing is copied and the status stays
            // Failed.
            if (destCalendarOptions != null)
            {
                try
                {
                    destStore.CalendarOptions.AutoAccept = SafeBool(sourceStore.CalendarOptions.AutoAccept);
                    success = true;
                }
                catch (Exception e)
                {
                    ClientAppLogging.Log("Unable to copy calendar option autoaccept.", e, TraceEventType.Error, 2000455);
                }
                try
                {
                    destCalendarOptions.AutoDeclineConflict = SafeBool(sourceStore.CalendarOptions.AutoDeclineConflict);
                    success = true;
                    // Set after success is already true, so a failure here is logged with the
                    // AutoDecline message but does not change the step's status.
                    destCalendarOptions.AutoDeclineRecurring = SafeBool(sourceStore.CalendarOptions.AutoDeclineRecurring);
                }
                catch (Exception e)
                {
                    ClientAppLogging.Log("Unable to copy calendar options for AutoDecline.", e, TraceEventType.Error, 2000456);
                }

                try
                {
                    destCalendarOptions.PublishMonths = sourceStore.CalendarOptions.PublishMonths;
                    success = true;
                }
                catch (Exception e)
                {
                    ClientAppLogging.Log("Unable to copy calendar options for publish months.", e, TraceEventType.Error, 2000457);
                }
            }

            if (success)
            {
                DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", WebServiceConstants.Actions.ActionStatus.Completed);
            }
        }
        #endregion
    }
}
