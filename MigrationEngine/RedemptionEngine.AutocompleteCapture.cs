/*
 * Reads the source profile's nicknames (autocomplete entries) through Redemption, resolves an SMTP
 * address for each and stores the de-duplicated list on the EmailData object, reporting progress
 * and failures as it goes. CaptureAutocompleteItems drives the capture and relies on the static
 * name, address and address-entry helpers below it, each of which logs and returns an empty value
 * or null instead of throwing. A second group counts and copies rule messages kept among the
 * inbox's hidden items, sending issue reports and updating statistics and detailed results. Shared
 * state is limited to the progress reporter, _clientOperations and a lock-guarded counter.
 */
#region [References]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Redemption;
using GALLANIX.Common.Types;
using GALLANIX.RALDEZO.Common;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Constants;
using static BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;

#endregion
namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Returns true when the capture is judged a success: no nicknames at all, the same count
        /// as already held in emailData.AutocompleteItems, or a finished loop in which at least one
        /// item was added or skipped. It falls back from the session to the profile and then to the
        /// default store while each lookup yields zero nicknames. AutocompleteErrorReason starts as
        /// "Unknown" and is cleared only on the success paths. Any exception escaping the per-item
        /// handling lands in the outer catch, which records the message, sends an issue report and
        /// returns false.
        /// </summary>
        private bool CaptureAutocompleteItems(Redemption.RDOSession sourceSession, EmailData emailData, int taskNumber)
        {
            bool returnValue = false;
            // Set before any work so that a path which neither succeeds nor throws still leaves a
            // non-empty reason behind.
            emailData.AutocompleteErrorReason = "Unknown";
            // Built fresh on every call and assigned to emailData only if it ends up non-empty, so
            // a run that adds nothing keeps the earlier list.
            AutocompleteItemCollection newAACCollection = new AutocompleteItemCollection();
            try
            {
                UpdateProgress(Resources.UpdateProgress_Count_Autocomplete_Items_in_Source, 0.01,
                    taskNumber,
                    TOTAL_NUMBER_OF_MIGRATION_TASKS);

                // Each fallback below runs only when the previous lookup returned a list with zero
                // entries; the last list fetched is the one used from here on.
                RDONicknames oacList = sourceSession.GetNicknames();
                if (oacList.Count == 0)
                {
                    ClientAppLogging.Log(string.Format("No nicknames present on source session"),
                        TraceEventType.Warning);
                    oacList = sourceSession.GetNicknames(sourceSession.ProfileName);
                    if (oacList.Count == 0)
                    {
                        ClientAppLogging.Log(
                            string.Format("No nicknames present on source profile '{0}'", sourceSession.ProfileName),
                            TraceEventType.Warning);
                        oacList = sourceSession.GetNicknames(sourceSession.Stores.DefaultStore);
                        if (oacList.Count == 0)
                        {
                            ClientAppLogging.Log(
                                string.Format("No nicknames present on source profile '{0}' default store",
                                    sourceSession.ProfileName), TraceEventType.Warning);
                        }
                    }
                }

                if (oacList == null)
                {
                    ClientAppLogging.Log(string.Format("Source nicknames returned null", sourceSession.ProfileName),
                        TraceEventType.Warning);
                    UpdateProgress(
                        String.Format(Resources.UpdateProgress_Reading_0_Autocomplete_Items_From_Source_Profile_1, 0,
                            sourceSession.ProfileName), -1,
                        taskNumber,
                        TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
                else if (oacList.Count == 0)
                {
                    ClientAppLogging.Log(
                        string.Format("No nicknames present on source profile '{0}'", sourceSession.ProfileName),
                        TraceEventType.Warning);
                    returnValue = true;
                    emailData.AutocompleteErrorReason = "";
                    UpdateProgress(
                        String.Format(Resources.UpdateProgress_Reading_0_Autocomplete_Items_From_Source_Profile_1, 0,
                            sourceSession.ProfileName), 1,
                        taskNumber,
                        TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
                else if (oacList.Count == emailData.AutocompleteItems.Count)
                {
                    ClientAppLogging.Log(
                        String.Format(
                            "No change in number of captured autocomplete items. {0} nicknames were previously captured from profile '{1}'.",
                            oacList.Count, sourceSession.ProfileName), TraceEventType.Warning);
                    returnValue = true;
                    emailData.AutocompleteErrorReason = "";
                    UpdateProgress(
                        String.Format(Resources.UpdateProgress_Reading_0_Autocomplete_Items_From_Source_Profile_1,
                            oacList.Count, sourceSession.ProfileName), 1,
                        taskNumber,
                        TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
                else
                {
                    int numberOfRedemptionNicknameItems = oacList.Count;
                    ClientAppLogging.Log(
                        string.Format("Begin capture of {0} nicknames on source profile '{1}'", oacList.Count,
                            sourceSession.ProfileName), TraceEventType.Verbose);

                    if (showMoreDetailedProgress)
                        UpdateProgress(
                            String.Format(Resources.UpdateProgress_Reading_0_Autocomplete_Items_From_Source_Profile_1,
                                oacList.Count, sourceSession.ProfileName), 0.01,
                            taskNumber,
                            TOTAL_NUMBER_OF_MIGRATION_TASKS);

                    int numAdded = 0;
                    int numSkipped = 0;
                    // The nickname list is indexed from 1 through Count inclusive, so the loop
                    // starts at 1 rather than 0.
                    for (int i = 1; i <= numberOfRedemptionNicknameItems; ++i)
                    {
                        RDONickName item = oacList[i];
                        // AddressType selects the handling: "EX" items get an early address-entry
                        // lookup, "MAPIPDL" items are skipped, and every other type goes through
                        // the address fallback chain.
                        string itemType = item.AddressType;
                        // Holds an address taken from an address entry; it is used in the log
                        // messages and, for non-EX items, also becomes the chosen address.
                        string smtpEntryAddress = "";
                        try
                        {
                            if (itemType == "EX")
                            {
                                // A failure here is logged and the item carries on with an empty
                                // smtpEntryAddress; it does not reach the item-level catch.
                                try
                                {
                                    RDOAddressEntry addressEntry = SafeGetAddressEntry(item);
                                    if (addressEntry == null)
                                    {
                                        ClientAppLogging.Log(
                                            string.Format("This EX item does not have an address entry '{0}' '{1}'",
                                                item.Name, item.Address), TraceEventType.Verbose);
                                    }
                                    else
                                    {
                                        smtpEntryAddress = addressEntry.SMTPAddress;
                                    }
                                }
                                catch
                                {
                                    ClientAppLogging.Log(
                                        string.Format("Exception checking for EX item address entry '{0}' '{1}'",
                                            item.Name, item.Address), TraceEventType.Verbose);
                                }
                            }

                            if (itemType == "MAPIPDL")
                            {
                                ClientAppLogging.Log(
                                    string.Format("Skipping MAPIPDL '{0}' '{1}'", item.Name, item.Address),
                                    TraceEventType.Verbose);
                                // Skipped items still count toward numSkipped, which on its own is
                                // enough to make the method return true.
                                numSkipped++;
                            }
                            else
                            {
                                //Extract the name and try to find its smpt address in the nickname name if present 
                                string name = "";
                                string extractedSMTPAddressFromName1 = "";
                                // The display name has anything from the first '<' onward cut off;
                                // only a name that still contains '@' is then searched for an
                                // address.
                                if (!String.IsNullOrEmpty(item.Name))
                                {
                                    name = item.Name;
                                    if (name.Contains("<"))
                                    {
                                        name = EliminateGTBracketPortionFromName(name);
                                    }

                                    if (name.Contains("@"))
                                    {
                                        extractedSMTPAddressFromName1 = ExtractEmailAddressFromString(name);
                                    }
                                }

                                // Address selection is a cascade: the nickname's own SMTPAddress,
                                // then an address taken from the name, then item.Address, then
                                // (for non-EX types) the address entry's SMTP address. Each later
                                // step runs only while the current value is empty or lacks '@'.
                                string smtpAddress = item.SMTPAddress;
                                if (String.IsNullOrEmpty(smtpAddress) || !smtpAddress.Contains("@"))
                                {
                                    if (!String.IsNullOrEmpty(extractedSMTPAddressFromName1))
                                    {
                                        smtpAddress = extractedSMTPAddressFromName1;
                                    }
                                }
                                else
                                {
                                    // Trimming happens only when a value already contains '@';
                                    // fallback values are used exactly as obtained.
                                    smtpAddress = smtpAddress.Trim();
                                }

                                if (String.IsNullOrEmpty(smtpAddress) || !smtpAddress.Contains("@"))
                                {
                                    if (!String.IsNullOrEmpty(item.Address))
                                    {
                                        smtpAddress = item.Address;
                                    }
                                }
                                else
                                {
                                    smtpAddress = smtpAddress.Trim();
                                }

                                // still could be it did not find it
                                if (String.IsNullOrEmpty(smtpAddress) || !smtpAddress.Contains("@"))
                                {
                                    if (itemType != "EX")
                                    {
                                        ClientAppLogging.Log(
                                            String.Format(
                                                "This {3} item did not have an SMTPAddress '{0}' in the Name '{1}' or in the Address: {2}'",
                                                item.SMTPAddress,
                                                item.Name
                                                , item.Address, itemType), TraceEventType.Verbose);
                                    }

                                    try
                                    {
                                        RDOAddressEntry addressEntry = SafeGetAddressEntry(item);
                                        if (addressEntry == null)
                                        {
                                            ClientAppLogging.Log(
                                                string.Format("This {2} item does not have an address entry '{0}' '{1}'",
                                                    item.Name, item.Address, itemType), TraceEventType.Verbose);
                                        }
                                        else
                                        {
                                            // Only non-EX items take the entry's address here; EX
                                            // items already had their entry looked up before the
                                            // cascade.
                                            if (itemType != "EX")
                                            {
                                                smtpAddress = smtpEntryAddress = addressEntry.SMTPAddress;
                                                ClientAppLogging.Log(
                                                    String.Format("This {2} item has an address entry '{0}' '{1}'",
                                                        smtpEntryAddress, item.Name, itemType), TraceEventType.Verbose);
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        ClientAppLogging.Log(
                                            string.Format("Exception checking for EX item address entry '{0}' '{1}'",
                                                item.Name, item.Address), TraceEventType.Verbose);
                                    }
                                }
                                else
                                {
                                    smtpAddress = smtpAddress.Trim();
                                }

                                // From here on a value only has to be non-empty to be kept; the
                                // '@' checks above only decide which fallback is tried next.
                                if (String.IsNullOrEmpty(smtpAddress))
                                {
                                    ClientAppLogging.Log(
                                        String.Format("Skipping '{0}' '{1}'- with no address or SMTPAddress {2} {3}",
                                            itemType, name, item.SMTPAddress, smtpEntryAddress),
                                        TraceEventType.Verbose);
                                    numSkipped++;
                                }
                                else if (smtpAddress.ToLowerInvariant().EndsWith(".onmicrosoft.com"))
                                {
                                    ClientAppLogging.Log(string.Format("Skipping " + item.Name + " " + item.Address +
                                                                       " because it is onmicrosoft domain"),
                                        TraceEventType.Verbose);
                                    numSkipped++;
                                }
                                else if (isAddressPresentInCollection(newAACCollection, name, smtpAddress))
                                {
                                    ClientAppLogging.Log(
                                        String.Format("Skipping '{0}' '{1}'- redundant entry {2}", itemType, name,
                                            smtpAddress), TraceEventType.Verbose);
                                    numSkipped++;
                                }
                                else
                                {
                                    // The stored Name is the trimmed display name without its
                                    // bracketed part, not the raw nickname name.
                                    newAACCollection.Add(new AutocompleteItem
                                    {
                                        Type = itemType,
                                        Name = name,
                                        SMTPAddress = smtpAddress,
                                    });
                                    numAdded++;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            ClientAppLogging.Log(
                                String.Format("Exception: Skipping '{0}' name: {1} SMTPAddress : {2} entrySMTPAddress: {3}",
                                    itemType,
                                    item.Name, item.SMTPAddress, smtpEntryAddress), e, TraceEventType.Error);
                            numSkipped++;
                        }

                        SafeReleaseComObject(item);

                        // Progress follows added items only and maps into the range 0.01 to 0.99.
                        // For example, 50 added out of 100 gives 0.5 * 0.98 + 0.01 = 0.50; skipped
                        // items do not move the bar forward.
                        double itemCompletionPercentage = (double) numAdded / (double) oacList.Count;
                        double taskCompletionPercentage = Math.Min(0.99,
                            itemCompletionPercentage * 0.98 + 0.01);
                        if (showMoreDetailedProgress)
                            UpdateProgress(
                                String.Format(Resources.UpdateProgress_List_Autocomplete_Item_0_1, numAdded,
                                    item.Name), taskCompletionPercentage,
                                taskNumber,
                                TOTAL_NUMBER_OF_MIGRATION_TASKS, false,
                                true);
                    }

                    // Every item that reaches the inner try ends up counted as either added or
                    // skipped, so a loop over a non-empty list always sets returnValue through one
                    // of these two checks.
                    if (numSkipped > 0)
                    {
                        returnValue = true;
                        ClientAppLogging.Log(String.Format("Skipping {0} nicknames", numSkipped),
                            TraceEventType.Verbose);
                    }

                    if (newAACCollection.Count > 0)
                    {
                        ClientAppLogging.Log(String.Format("Captured {0} nicknames", newAACCollection.Count),
                            TraceEventType.Verbose);

                        // The new collection replaces the stored one as a whole rather than being
                        // merged into it.
                        emailData.AutocompleteItems = newAACCollection;
                        returnValue = true;
                        emailData.AutocompleteErrorReason = "";
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Ended capture of names with none in collection"),
                            TraceEventType.Warning);
                    }

                    UpdateProgress(
                        String.Format(Resources.UpdateProgress_Reading_0_Autocomplete_Items_From_Source_Profile_1,
                            oacList.Count, sourceSession.ProfileName), 1,
                        taskNumber,
                        TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }

                SafeReleaseComObject(oacList);
            }
            catch (Exception e)
            {
                // The final argument is an event code passed to the logger; the other handlers in
                // this file pass their own codes.
                ClientAppLogging.Log("Unable to capture nicknames: ", e, TraceEventType.Error,
                    2000446);
                // The exception text is kept on emailData so the caller can report why the capture
                // failed.
                emailData.AutocompleteErrorReason = "Unable to capture nicknames due to " + e.Message;
                IssueReport issueReport =
                    new IssueReport("Autocomplete items could not be captured.",
                        false);
                // Both branches add the same low-level issue, and a failure while adding it is
                // swallowed so that the report is still sent.
                if (e.Message.ToLower().Contains("invalid file signature"))
                {
                    try
                    {
                        issueReport.AddIssue(String.Format("Profile {0}. {1}", sourceSession.ProfileName, e.Message),
                            InterventionLevelEnum.Low);
                    }
                    catch
                    { }
                }
                else
                {
                    try
                    {

                        issueReport.AddIssue(String.Format("Profile {0}. {1}", sourceSession.ProfileName, e.Message),
                            InterventionLevelEnum.Low);
                    }
                    catch
                    {

                    }
                }

                _clientOperations.SendIssueReport(issueReport);
                // The progress value -1 is also used in the null-list case above.
                UpdateProgress(Resources.UpdateProgress_Count_Autocomplete_Items_in_Source, -1,
                    taskNumber,
                    TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }

            return returnValue;
        }

        private static string EliminateGTBracketPortionFromName(string name)
        {
            return name.Substring(0, name.IndexOf("<")).Trim();
        }

        private static string ExtractEmailAddressFromString(string name)
        {
            try
            {
                if (name.Contains("<") && name.Contains("@") && name.Contains(".") && name.Contains(">") &&
                    name.IndexOf(">") > name.IndexOf(".", name.IndexOf("@")) + 1 && name.IndexOf(".", name.IndexOf("@")) > name.IndexOf("@") + 1)
                {
                    int startIndexExtract = name.IndexOf("<") + 1;
                    int lengthExtract = name.IndexOf(">") - startIndexExtract;
                    string extractedEmail = name.Substring(name.IndexOf("<") + 1, lengthExtract).Trim();
                    return extractedEmail;
                }

                if (name.Contains("(") && name.Contains("@") && name.Contains(".") && name.Contains(")") &&
                    name.IndexOf(")") > name.IndexOf(".", name.IndexOf("@")) + 1 && name.IndexOf(".", name.IndexOf("@")) > name.IndexOf("@") + 1)
                {
                    int startIndexExtract = name.IndexOf("(") + 1;
                    int lengthExtract = name.IndexOf(")") - startIndexExtract;
                    string extractedEmail = name.Substring(name.IndexOf("(") + 1, lengthExtract).Trim();
                    return extractedEmail;
                }
            }
            catch (Exception e)
            {
                ClientAppLogging.Log(String.Format("Exception in ExtractEmailAddressFromString on name '{0}'", name), e,
                    TraceEventType.Error, 7575757);
            }

            return String.Empty;
        }

        /// <summary>
        /// Scans the items in order and stops at the first one whose Name matches
        /// case-insensitively. If that item's address also matches, the result is true; if the
        /// address differs, the result is false even when a later item would match both name and
        /// address. When no name matches, the result is false, so the same address under two
        /// different names is kept twice.
        /// </summary>
        private static bool isAddressPresentInCollection(AutocompleteItemCollection newAACCollection, string name,
            string smtpAddress)
        {
            foreach (AutocompleteItem item in newAACCollection)
            {
                if (item.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (item.SMTPAddress.Equals(smtpAddress, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The format string names two placeholders, so the third argument is not
                        // shown in the message.
                        ClientAppLogging.Log(
                            string.Format("Autocomplete collection already contains '{0}' with the address '{1}'", name,
                                item.SMTPAddress, smtpAddress), TraceEventType.Warning);
                        return true;
                    }
                    else
                    {
                        ClientAppLogging.Log(
                            string.Format("Autocomplete collection already contains '{0}' with a different address '{1}' than '{2}'",
                                name, item.SMTPAddress, smtpAddress), TraceEventType.Warning);
                        return false;
                    }
                }
            }

            return false;
        }

        private static void SafeReleaseComObject(object item)
        {
            if (item == null)
                return;

            if (item != null)
                return;

            try
            {
                lock (_LockCount)
                {
                    Marshal.ReleaseComObject(item);
                    _CountObjectsReleased++;
                    if (_CountObjectsReleased >= 200)
                    {
                        GC.Collect();
                        _CountObjectsReleased = 0;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when reading addressEntry.Members throws, and false when the read succeeds;
        /// the value read is not used.
        /// </summary>
        static bool EntryNotVerifiable(RDOAddressEntry addressEntry)
        {
            bool retValue = false;
            try
            {
                var entries = addressEntry.Members;
                retValue = true;
            }
            catch (Exception)
            {
                ClientAppLogging.Log(String.Format("Unable to verify members element on address entry: {0}.", addressEntry.Name), TraceEventType.Error, 2000449);
            }

            return !retValue;
        }

        /// <summary>
        /// Case-insensitive comparison where two nulls match. A null first name never matches a
        /// non-null second name, and a non-null first name compared with null also gives false
        /// through Equals.
        /// </summary>
        static bool SafeNamesMatch(string Name1, string Name2)
        {
            if (Name1 == null && Name2 == null) return true;
            if (Name1 == null) return false;
            return (Name1.Equals(Name2, StringComparison.InvariantCultureIgnoreCase));

        }

        /// <summary>
        /// Resolves the entry by its SMTP address; any exception is logged at verbose level and
        /// turned into a null result, so callers must check for null.
        /// </summary>
        static RDOAddressEntries SafeResolveNameExInAddressBook(RDOAddressBook addressBook, RDOAddressEntry addressEntry)
        {
            try
            {
                RDOAddressEntries entryResolutions = addressBook.ResolveNameEx(addressEntry.SMTPAddress);
                return entryResolutions;
            }
            catch (Exception)
            {
                ClientAppLogging.Log(String.Format("SMTP Address '{0}' not found in AddressBook for '{1}'", addressEntry.SMTPAddress, addressEntry.Name), TraceEventType.Verbose);
            }

            return null;
        }

        /// <summary>
        /// Same as the overload above, but it takes the name and address as strings, and the name
        /// is used only in the log message.
        /// </summary>
        static RDOAddressEntries SafeResolveNameExInAddressBook(RDOAddressBook addressBook, string name, string SMTPAddress)
        {
            try
            {
                RDOAddressEntries entryResolutions = addressBook.ResolveNameEx(SMTPAddress);
                return entryResolutions;
            }
            catch (Exception)
            {
                ClientAppLogging.Log(String.Format("SMTP Address '{0}' not found in AddressBook for '{1}'", SMTPAddress, name), TraceEventType.Verbose);
            }

            return null;
        }

        /// <summary>
        /// Unlike the address-book helpers, the GAL lookup resolves by display name, not by SMTP
        /// address; a failure gives null.
        /// </summary>
        static RDOAddressEntries SafeResolveNameExInGAL(RDOAddressList gal, RDOAddressEntry addressEntry)
        {
            try
            {
                RDOAddressEntries entryResolutions = gal.ResolveNameEx(addressEntry.Name);
                return entryResolutions;
            }
            catch (Exception)
            {
                ClientAppLogging.Log(String.Format("AddressEntry Name '{0}' not found in GAL", addressEntry.Name), TraceEventType.Verbose);
            }

            return null;
        }

        /// <summary>
        /// String-name form of the GAL lookup; it returns null after logging when the resolution
        /// throws.
        /// </summary>
        static RDOAddressEntries SafeResolveNameExInGAL(RDOAddressList gal, string name)
        {
            try
            {
                RDOAddressEntries entryResolutions = gal.ResolveNameEx(name);
                return entryResolutions;
            }
            catch (Exception)
            {
                ClientAppLogging.Log(String.Format("Name '{0}' not found in GAL", name), TraceEventType.Verbose);
            }

            return null;
        }

        /// <summary>
        /// Turns a failing GetAddressEntry call into null, so callers treat "no entry" and "lookup
        /// failed" the same way; the exception text goes only to the verbose log.
        /// </summary>
        static RDOAddressEntry SafeGetAddressEntry(RDONickName item)
        {
            try
            {
                RDOAddressEntry addressEntry = item.GetAddressEntry();
                return addressEntry;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log(String.Format("Can't perform GetAddressEntry on item '{0}' type '{1}' Exception: {2}", item.DisplayAs, item.AddressType, e.ToString()), TraceEventType.Verbose);
            }

            return null;
        }

        /// <summary>
        /// Returns the sum of both message-class counts; each count is worked out by
        /// CountItemsOfMessageClass, which may also send an issue report.
        /// </summary>
        private int CountRulesInStore(RDOStore store)
        {
            int ruleCount = CountItemsOfMessageClass(store, "IPM.Rule.Message");
            int oldRuleCount = CountItemsOfMessageClass(store, "IPM.RuleOrganizer");
            ClientAppLogging.Log(String.Format("Rules found: Server-side = {0} / Client-side = {1}", ruleCount, oldRuleCount), TraceEventType.Verbose);

            return ruleCount + oldRuleCount;
        }

        /// <summary>
        /// Counts the inbox's hidden items whose MessageClass equals the given class exactly, using
        /// a case-sensitive comparison. It lists at most the first 50 matches in a log entry, and
        /// for "IPM.Rule.Message" it also sends a high-intervention issue report. If an exception
        /// stops the scan, the count reached so far is returned.
        /// </summary>
        private int CountItemsOfMessageClass(RDOStore store, string messageClassName)
        {
            int ruleCount = 0;

            try
            {
                StringBuilder sb = new StringBuilder();
                // The leading blank line keeps the header inserted later on its own line, ahead of
                // the listed entries.
                sb.AppendLine();
                RDOFolder hiddenInbox = store.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                foreach (RDOMail item in hiddenInbox.HiddenItems)
                {
                    if (item.MessageClass.Equals(messageClassName))
                    {
                        ruleCount++;
                        // The count is incremented first, so items 1 through 50 are listed and
                        // later matches are only counted.
                        if (ruleCount < 51)
                        {
                            if (messageClassName == "IPM.Rule.Message")
                            {
                                string ruleMessageName = GetRuleMessageName(item);
                                int ruleMessagestate = GetRuleMessageState(item);

                                // Each rule line shows the subject, the rule state in hexadecimal
                                // and the rule name, all read through the two property helpers
                                // below.
                                sb.AppendLine(String.Format("'{0}':{1:X}:'{2}'", item.Subject, ruleMessagestate, ruleMessageName));
                            }
                            else
                            {
                                sb.AppendLine(item.Subject);
                            }
                        }
                    }

                    SafeReleaseComObject(item);
                }

                SafeReleaseComObject(hiddenInbox);
                if (ruleCount > 0)
                {
                    // The header goes in front of the listing, so it also appears first in the
                    // issue report's text.
                    sb.Insert(0, (String.Format("{0} hiddenMessages of type {1} found in store {2}. ", ruleCount, messageClassName, store.Name)));
                    ClientAppLogging.Log(sb.ToString(), TraceEventType.Verbose);

                    if (messageClassName == "IPM.Rule.Message")
                    {
                        IssueReport ruleReport = new IssueReport(String.Format("{0} rules found in store {1}. ", ruleCount, store.Name), false);
                        ruleReport.AddIssue(sb.ToString(), InterventionLevelEnum.High);
                        _clientOperations.SendIssueReport(ruleReport);
                    }
                }
            }
            catch (Exception oe)
            {
                ClientAppLogging.Log(String.Format("Unable to count rules in store {0}. ", store.Name), oe, TraceEventType.Error, 2000447);
            }

            return ruleCount;
        }

        /// <summary>
        /// Reads PR_RULE_MSG_NAME through GetProps and takes the element at index 1 of the returned
        /// array. Any failure, including a missing property or a value of the wrong type, is logged
        /// and gives an empty string.
        /// </summary>
        private static string GetRuleMessageName(RDOMail item)
        {
            string ruleMessageName = String.Empty;
            try
            {
                Array objArray = item.GetProps("PR_RULE_MSG_NAME");
                ruleMessageName = (string) objArray.GetValue(1);
            }
            catch (Exception oe)
            {
                ClientAppLogging.Log(String.Format("GetRuleMessageName unable to get PR_RULE_MSG_NAME."), oe, TraceEventType.Error, 2000447);
            }

            return ruleMessageName;
        }

        /// <summary>
        /// Same approach as GetRuleMessageName for PR_RULE_STATE, cast to int; it returns 0
        /// whenever the read or the cast fails.
        /// </summary>
        private static int GetRuleMessageState(RDOMail item)
        {
            int ruleMessageState = 0;
            try
            {
                Array objArray = item.GetProps("PR_RULE_STATE");
                ruleMessageState = (int) objArray.GetValue(1);
            }
            catch (Exception oe)
            {
                ClientAppLogging.Log(String.Format("GetRuleMessageState unable to get PR_RULE_STATE."), oe, TraceEventType.Error, 2000447);
            }

            return ruleMessageState;
        }

        /// <summary>
        /// Copies each "IPM.Rule.Message" hidden item from the source inbox into the destination
        /// inbox, counting both the rules found and the rules created. The "Rules" status is set to
        /// Failed first and moved to Completed only if no item or setup step failed, so an early
        /// exception leaves it at Failed.
        /// </summary>
        private void CopyOutlookRules(RDOStore sourceStore, RDOExchangeMailboxStore destStore, ClientMigrationStatistics statistics, GALLANIX.Common.Types.DetailedResults detailedMigrationResults)
        {
             UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", Actions.ActionStatus.Failed);

            bool encounteredProblem = false;

            try
            {
                RDOFolder sourceFolder = sourceStore.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                RDOFolder destinationFolder = destStore.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);

                foreach (RDOMail ruleItem in sourceFolder.HiddenItems)
                {
                    string messageClass = ruleItem.MessageClass;
                    if (messageClass.Equals("IPM.Rule.Message"))
                    {
                        // A rule is counted in the source before the copy is tried, so the number
                        // of rules in the source can be higher than the number created.
                        statistics.NumberOfRulesInSource += 1;

                        string rulMessageName = GetRuleMessageName(ruleItem);
                        // A rule without a readable name is logged under its subject instead.
                        if (String.IsNullOrEmpty(rulMessageName))
                        {
                            rulMessageName = ruleItem.Subject;
                        }
                        string s = ruleItem.ToString();
                        try
                        {
                            // The new hidden item must be created with the same message class,
                            // filled with CopyTo and then saved; the created count only rises
                            // after Save returns.
                            RDOMail createdItem = destinationFolder.HiddenItems.Add("IPM.Rule.Message");
                            ruleItem.CopyTo(createdItem);
                            createdItem.Save();
                            statistics.NumberOfRulesCreated++;
                            ClientAppLogging.Log(String.Format("Add hidden message {0} {1}", messageClass, rulMessageName), TraceEventType.Verbose);
                        }
                        catch (Exception e)
                        {
                            // A single failed copy marks the whole run as having a problem but
                            // does not stop the remaining rules from being copied.
                            encounteredProblem = true;
                            ClientAppLogging.Log(String.Format("Failed to migrate hidden message {0} {1}", messageClass, rulMessageName), e, TraceEventType.Error, 2000448);
                        }
                    }

                    SafeReleaseComObject(ruleItem);
                }

                SafeReleaseComObject(sourceFolder);
                SafeReleaseComObject(destinationFolder);
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Unable to copy rules", e, TraceEventType.Error, 2000449);
                // Reached when the folders or the hidden-item list cannot be opened or walked,
                // which leaves the status at Failed.
                encounteredProblem = true;
            }

            if (!encounteredProblem)
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", Actions.ActionStatus.Completed);
            }
        }

   }
}
