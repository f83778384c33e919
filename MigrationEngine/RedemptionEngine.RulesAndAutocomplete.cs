/*
 * Reads a source Outlook profile's global address list to collect distribution-list memberships
 * and secondary SMTP aliases, which are sent as business rules. It also copies Inbox rule messages
 * between two Exchange mailbox stores and clears, inspects or cleans the autocomplete nickname
 * list of a session. Each method that takes a session resolves the address book or nicknames
 * first, then hands them to a same-named overload that does the work; exceptions in the wrapper
 * give false. Results and flagged problems go out through the shared _clientOperations object, as
 * business rules or issue reports. GetBusinessRules logs off only a session it logged on itself.
 */
using GALLANIX.Common.Types;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using static BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants;

namespace MigrationEngine
{
    /// <summary>
    /// Wrapper that builds Redemption Engine
    /// </summary>
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Retrieve BusinessRules for migration
        /// </summary>
        public bool GetBusinessRules(string sourceProfileName, ref string reason)
        {
            // Stays false unless SendBusinessRules returns true at the end, so every early return
            // or caught exception reports failure, and reason carries the explanation.
            bool success = false;
            reason = "";
            try
            {
                RDOSession sourceSession = null;
                // Set to true only on the path that calls Logon. An Outlook session borrowed
                // through MAPIOBJECT is therefore never logged off, restarted or released by this
                // method.
                bool doLogOff = false; // default
                try
                {
                    // The literal "N/A" is refused just like an empty profile name, before any
                    // session is created.
                    if (string.IsNullOrEmpty(sourceProfileName) || sourceProfileName == "N/A")
                    {
                        ClientAppLogging.Log("GetBusinessRules attempted and Source Profile is empty or N/A", System.Diagnostics.TraceEventType.Warning);
                        reason = "GetBusinessRules cannot be processed since Source Profile is empty or N/A";
                        return false;
                    }

                    // A new RDOSession has no MAPIOBJECT. It stays that way unless a running
                    // Outlook's session is attached below, and that null is what later selects the
                    // logon path.
                    sourceSession = RedemptionLoader.new_RDOSession();
                    if (OutlookProcess.isOutlookOpen())
                    { // attempt to use existing session of Outlook (perhaps has less risk of pop up windows)
                        try
                        {
                            ClientAppLogging.Log(string.Format("Attempt to use existing session for GetBusinessRules", Array.Empty<object>()), System.Diagnostics.TraceEventType.Verbose);
                            Microsoft.Office.Interop.Outlook.Application outlookApp = new Microsoft.Office.Interop.Outlook.Application();
                            // Sharing Outlook's MAPI object makes this session use Outlook's
                            // already logged-on profile instead of opening a second logon.
                            sourceSession.MAPIOBJECT = outlookApp.Session.MAPIOBJECT;
                            // A borrowed session is kept only if its profile matches the requested
                            // one. Otherwise it is replaced with a fresh, unattached session, so
                            // the check below falls through to Logon with the right profile.
                            if (sourceSession.ProfileName != sourceProfileName)
                            {
                                ClientAppLogging.Log(string.Format("Existing session for GetBusinessRules is with profile '{0}' - which is not the source profile '{1}'", sourceSession.ProfileName, sourceProfileName), System.Diagnostics.TraceEventType.Verbose);
                                sourceSession = RedemptionLoader.new_RDOSession(); // primitive set MAPIOBJECT to null
                            }
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log(string.Format("Attempt to use existing session for GetBusinessRules failed for profile '{0}'", sourceProfileName), ex, System.Diagnostics.TraceEventType.Error, 7575757);
                            // Any failure while attaching, such as Outlook not answering through
                            // interop, also falls back to a fresh session and an explicit logon.
                            sourceSession = RedemptionLoader.new_RDOSession(); // primitive set MAPIOBJECT to null
                        }
                    }
                    // MAPIOBJECT is non-null only when an Outlook session was attached and its
                    // profile matched.
                    if (sourceSession.MAPIOBJECT != null)
                    { // use existing session if Outlook available
                        ClientAppLogging.Log(string.Format("Using existing session for GetBusinessRules for profile '{0}'", sourceSession.ProfileName), System.Diagnostics.TraceEventType.Verbose);
                    }
                    else
                    { // otherwise attempt to sign in new session
                      // Login to source profile
                        doLogOff = true; // Since we logged on
                        try
                        {
                            ClientAppLogging.Log("Signing in to old profile during GetBusinessRules.", System.Diagnostics.TraceEventType.Verbose);
                            sourceSession.MAPITimeoutShort = false; // If just created by attempt at GetSession
                            // A logon failure throws and is caught just below, returning false
                            // with the exception text in reason. The finally block still runs
                            // SafeLogOffAndReleaseSession, because doLogOff is already true.
                            sourceSession.Logon(sourceProfileName);
                            if (sourceSession == null)
                            {
                                ClientAppLogging.Log("GetBusinessRules attempted and Source Profile could not be logged into", System.Diagnostics.TraceEventType.Warning);
                                reason = "GetBusinessRules cannot be processed since Source Profile is empty or N/A";
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log("Error while signing in to old Outlook profile during GetBusinessRules.", ex, System.Diagnostics.TraceEventType.Error, 2000344);
                            reason = "Encountered an error signing in old profile during GetBusinessRules. " + ex.ToString();
                            return false;
                        }
                    }
                    // Collects (list, member) and (alias, primary) pairs. It is sent at the end
                    // even if no pairs were added.
                    BravoTro.MigrationAssistant.WebServiceObjects.BusinessRules businessRules = new BravoTro.MigrationAssistant.WebServiceObjects.BusinessRules();
                    RDOAddressEntries sourceEntries = null;
                    // Allows five attempts. count-- tests 5,4,3,2,1 before decrementing, so the
                    // body runs five times. The 2-second sleep comes before each attempt, so even
                    // a first-try success waits 2 s, and five attempts sleep 10 s in total.
                    int count = 5; // number of attempts
                    while (count-- > 0)
                    {
                        Thread.Sleep(2000);
                        try
                        {
                            // A null address book, GAL or entries collection ends the method at
                            // once without retrying. Only thrown exceptions lead to another
                            // attempt.
                            var addressBook = sourceSession.AddressBook;
                            if (addressBook == null)
                            {
                                ClientAppLogging.Log("GetBusinessRules attempted and address book is null", System.Diagnostics.TraceEventType.Warning);
                                reason = "GetBusinessRules cannot be processed since address book on profile " + sourceProfileName + " is null";
                                return false;
                            }
                            var sourceGAL = addressBook.GAL;
                            if (sourceGAL == null)
                            {
                                ClientAppLogging.Log("GetBusinessRules attempted and GAL is null", System.Diagnostics.TraceEventType.Warning);
                                reason = "GetBusinessRules cannot be processed since GAL on profile " + sourceProfileName + " is null";
                                return false;
                            }
                            sourceEntries = sourceGAL.AddressEntries;
                            if (sourceEntries == null)
                            {
                                ClientAppLogging.Log("GetBusinessRules attempted and AddressEntries is null on profile " + sourceProfileName, System.Diagnostics.TraceEventType.Warning);
                                reason = "GetBusinessRules cannot be processed since AddressEntries on profile " + sourceProfileName + " is null";
                                return false;
                            }
                            // GetFirst acts as a probe that the entries can really be read. The
                            // returned entry is not kept, and reaching break ends the retry loop.
                            var firstEntry = sourceEntries.GetFirst();
                            break;
                        }
                        catch (Exception ex)
                        {
                            // reason holds the text of the latest failed attempt, and a failed
                            // re-logon below appends to it.
                            reason = "Encountered error accessing first entry. " + ex.ToString();
                            // if needed need to re-open sourceSession and sourceEntries; consecutive errors log entries will help understanding
                            if (doLogOff)
                            {
                                // Only a session this method logged on may be restarted. A
                                // borrowed Outlook session is left untouched and the method gives
                                // up (else branch).
                                ClientAppLogging.Log("GetBusinessRules failed to GetFirst entry on " + sourceProfileName + ". Restart session", System.Diagnostics.TraceEventType.Warning);
                                // re-start source session
                                try
                                {
                                    ClientAppLogging.Log("Logoff source session", System.Diagnostics.TraceEventType.Verbose);
                                    // Logoff then Logon on the same profile gives the next loop
                                    // iteration a new session to read the address book from.
                                    sourceSession.Logoff();
                                    ClientAppLogging.Log("Re-logon to source session during GetBusinessRules.", System.Diagnostics.TraceEventType.Error, 2000344);
                                    sourceSession.Logon(sourceProfileName);
                                    ClientAppLogging.Log("Re-logon to source session completed during GetBusinessRules.", System.Diagnostics.TraceEventType.Error, 2000344);
                                }
                                catch (Exception exLogin)
                                {
                                    ClientAppLogging.Log("Error while re-signing in to old Outlook profile during GetBusinessRules.", exLogin, System.Diagnostics.TraceEventType.Error, 2000344);
                                    reason += "Encountered an error re-signing in old profile during GetBusinessRules. " + exLogin.ToString();
                                    // If re-logon fails there is no usable session, so the method
                                    // stops. The finally block still releases the session because
                                    // doLogOff is true.
                                    return false;
                                }
                            }
                            else
                            {
                                ClientAppLogging.Log("GetBusinessRules failed to GetFirst entry on " + sourceProfileName + ".", System.Diagnostics.TraceEventType.Warning);
                                // With a borrowed session there is no restart option, so one
                                // failed probe ends the method with false.
                                return false;
                            }
                        }
                    }
                    // Counts every entry visited, including skipped and failed ones, and drives
                    // the progress log every 50 entries.
                    int i = 0;
                    // sourceEntries is still null if every attempt threw before it was assigned.
                    // In that case the "no items" branch runs and empty rules are still sent.
                    if (sourceEntries != null && sourceEntries.Count > 0)
                    {
                        ClientAppLogging.Log(string.Format("GetBusinessRules starting to go through {0} AddressEntries", sourceEntries.Count), System.Diagnostics.TraceEventType.Verbose);
                        // Address entries are indexed from 1, so iter runs 1..Count inclusive.
                        // Count is read again on every pass.
                        for (int iter = 1; iter <= sourceEntries.Count; ++iter)
                        {
                            try
                            {
                                // Each entry is fetched through the session's current
                                // AddressBook.GAL by index, not through the sourceEntries object
                                // captured during the probe.
                                var addressEntry = sourceSession.AddressBook.GAL.AddressEntries.Item(iter);
                                if (addressEntry == null)
                                {
                                    ClientAppLogging.Log(string.Format("Skipping null entry #{0}", iter), System.Diagnostics.TraceEventType.Warning);
                                    continue;
                                }
                                // A non-null Members collection marks a distribution list. Any
                                // other entry goes to the else branch, where its proxy addresses
                                // are checked for aliases.
                                var members = addressEntry.Members; // this code is only for distribution lists
                                if (members != null)
                                {
                                    try
                                    {
                                        // A list needs an SMTP address to act as the membership
                                        // key. Lists without one, or with zero members, are logged
                                        // and skipped.
                                        if (string.IsNullOrEmpty(addressEntry.SMTPAddress))
                                        {
                                            ClientAppLogging.Log(string.Format("Skipping dg #{0} with empty SMTP Address address: {1} name: {2}", iter, addressEntry.Address, addressEntry.Name), System.Diagnostics.TraceEventType.Warning);
                                        }
                                        else if (members.Count == 0)
                                        {
                                            ClientAppLogging.Log(string.Format("Skipping dg #{0} with no members address: '{1}' name: {2}", iter, addressEntry.Address, addressEntry.Name), System.Diagnostics.TraceEventType.Warning);
                                        }
                                        else
                                        {
                                            ClientAppLogging.Log(string.Format("Examining dg #{0} with {3} members address: {1} name: {2} SMTPAddress:{4}", iter, addressEntry.Address, addressEntry.Name, members.Count, addressEntry.SMTPAddress), System.Diagnostics.TraceEventType.Warning);
                                            // The list address and each member address are
                                            // lowercased before storing, so pairs that differ only
                                            // by case end up with the same strings.
                                            string distro = addressEntry.SMTPAddress.ToLower();
                                            // Members are walked with the GetFirst/GetNext cursor.
                                            // k only bounds the loop to members.Count, and the
                                            // current member always comes from the cursor.
                                            var member = members.GetFirst();
                                            for (int k = 1; k <= members.Count; ++k)
                                            {
                                                try
                                                {
                                                    if (member == null)
                                                    {
                                                        ClientAppLogging.Log(string.Format("Skipping missing member on dg entry #{0} dg: {1} item #{2}/{3}", iter, distro, k, members.Count), System.Diagnostics.TraceEventType.Warning);
                                                    }
                                                    else if (string.IsNullOrEmpty(member.SMTPAddress))
                                                    {
                                                        ClientAppLogging.Log(string.Format("Skipping empty address on dg entry #{0} dg: {1} item #{2}/{3} Name:{4} Address: {5}", iter, distro, k, members.Count, member.Name, member.Address), System.Diagnostics.TraceEventType.Warning);
                                                    }
                                                    else
                                                    {
                                                        // Records one membership pair: the lowercased list
                                                        // address, then the lowercased member address.
                                                        // Members that are null or have no SMTP address were
                                                        // already logged and skipped above.
                                                        businessRules.AddMembership(distro, member.SMTPAddress.ToLower());
                                                    }
                                                }
                                                catch (Exception exceptionInner)
                                                {
                                                    ClientAppLogging.Log(string.Format("Skipping error on dg #{0} '{2}' item {3} with exception: {1}", iter, exceptionInner.ToString(), distro, k), System.Diagnostics.TraceEventType.Warning);
                                                }
                                                finally
                                                {
                                                    // Advancing in finally means a member that throws is
                                                    // still stepped past, so the cursor never repeats an
                                                    // item or stops early.
                                                    member = members.GetNext();
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception exceptionInner)
                                    {
                                        ClientAppLogging.Log(string.Format("Skipping error on dg entry #{0} with exception: {1}", iter, exceptionInner.ToString()), System.Diagnostics.TraceEventType.Warning);
                                    }
                                }
                                else
                                { // check if it has smtp address(es) of alias(es) to report
                                    try
                                    {
                                        // http://schemas.microsoft.com/mapi/proptag/0x800F101E -- PR_EMS_AB_PROXY_ADDRESSES
                                        object[] emailAddresses = (object[])addressEntry["http://schemas.microsoft.com/mapi/proptag/0x800F101E"];
                                        // The property value is cast to an object array of proxy
                                        // strings. A null value means there is nothing to report,
                                        // and a failed cast throws and is logged by the catch
                                        // below.
                                        if (emailAddresses != null)
                                        {
                                            foreach (string emailAddress in emailAddresses)
                                            {
                                                try
                                                {
                                                    // Keeps only proxies whose lowercased text starts
                                                    // with "smtp:", which accepts both "SMTP:" and
                                                    // "smtp:", and drops other proxy types such as
                                                    // "X500:". Substring(5) removes that five-character
                                                    // prefix. A proxy equal to the entry's own primary
                                                    // address (case-insensitive) is skipped, so the
                                                    // primary never becomes an alias of itself.
                                                    if (!string.IsNullOrEmpty(emailAddress) && !string.IsNullOrEmpty(addressEntry.SMTPAddress) &&
                                                        emailAddress.ToLower().StartsWith("smtp:") && emailAddress.ToLower().Substring(5) != addressEntry.SMTPAddress.ToLower()
                                                        )
                                                    {
                                                        // Stores the alias first and the primary address
                                                        // second, both lowercased.
                                                        businessRules.AddAlias(emailAddress.ToLower().Substring(5), addressEntry.SMTPAddress.ToLower());
                                                    }
                                                }
                                                catch (Exception exceptionInner)
                                                {
                                                    ClientAppLogging.Log(string.Format("Skipping error on alias entry #{0} for SMTP Address:{2} with exception: {1}", iter, exceptionInner.ToString(), addressEntry.SMTPAddress), System.Diagnostics.TraceEventType.Warning);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception exceptionInner)
                                    {
                                        ClientAppLogging.Log(string.Format("Skipping error on alias entry #{0} with exception: {1}", iter, exceptionInner.ToString()), System.Diagnostics.TraceEventType.Warning);
                                    }
                                }
                            }
                            catch (Exception exceptionOuter)
                            {
                                // Any failure on one entry is logged and the scan moves on. i is
                                // still incremented, so progress counts include failed entries.
                                ClientAppLogging.Log(string.Format("Skipping error entry #{0} with exception: {1}", iter, exceptionOuter.ToString()), System.Diagnostics.TraceEventType.Warning);
                            }
                            ++i;
                            // With i counting from 1, the progress line is written at 50, 100, 150
                            // and so on. The final summary below covers the remainder.
                            if (i % 50 == 0)
                            {
                                ClientAppLogging.Log(string.Format("GetBusinessRules has processed {0} of {3} items resulting in {1} aliases and {2} members", i, businessRules.AliasList.Count, businessRules.MembershipList.Count, sourceEntries.Count), System.Diagnostics.TraceEventType.Verbose);
                            }
                        }
                        ClientAppLogging.Log(string.Format("GetBusinessRules completed processing {0} of {3} items resulting in {1} aliases and {2} members", i, businessRules.AliasList.Count, businessRules.MembershipList.Count, sourceEntries.Count), System.Diagnostics.TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("GetBusinessRules found no items to process", Array.Empty<object>()), System.Diagnostics.TraceEventType.Verbose);
                    }
                    // The method's result comes from whether the rules were accepted when sent,
                    // not from whether any rules were found.
                    success = _clientOperations.SendBusinessRules(businessRules);
                }
                catch (Exception exception)
                {
                    ClientAppLogging.Log("Exception while attempting to GetBusinessRules.", exception, System.Diagnostics.TraceEventType.Error, 2100399);
                    reason = "GetBusinessRules encountered an exception " + exception.ToString();
                }
                finally
                {
                    // Only a session opened by Logon here is released. A borrowed Outlook session
                    // must stay open for Outlook.
                    if (sourceSession != null && doLogOff == true)
                    {
                        // The helper's return value replaces the local reference.
                        sourceSession = SafeLogOffAndReleaseSession(sourceSession, "GetBusinessRules");
                    }
                }
            }
            catch (Exception e)
            {
                // Catches anything escaping the inner block, including failures during release in
                // finally. success keeps whatever value it had.
                reason = "Exception in GetBusinessRules. " + e.ToString();
            }
            return success;
        }

        /// <summary>
        /// Copy Hidden Messages from Source to Destination store
        /// </summary>
        private void CopyOutlookRulesFromExchange(RDOExchangeMailboxStore sourceStore, RDOExchangeMailboxStore destStore, ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults)
        {
            // The Rules status starts as Failed and becomes Completed only at the end, and only if
            // no copy or enumeration error set failure. An exception partway leaves it Failed.
            UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Failed);
            bool failure = false;
            try
            {
                // Outlook stores server rules as hidden (associated) messages in the Inbox, so
                // both stores' Inbox folders are opened.
                RDOFolder sourceFolder = sourceStore.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);

                RDOFolder destFolder = destStore.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                // Every hidden Inbox item is enumerated. Only items whose message class is exactly
                // "IPM.Rule.Message" (a case-sensitive match) count as rules.
                foreach (RDOMail obj in sourceFolder.HiddenItems)
                {
                    string messageClass = obj.MessageClass;
                    if (messageClass.Equals("IPM.Rule.Message"))
                    {
                        statistics.NumberOfRulesInSource += 1;
                        // The rule name is used only in log lines. The message subject is used
                        // when GetRuleMessageName gives nothing.
                        string subject = GetRuleMessageName(obj);
                        if (string.IsNullOrEmpty(subject))
                        {
                            subject = obj.Subject;
                        }
                        string ruleMessage = obj.ToString();

                        try
                        {
                            // A new hidden item of the same class is created in the destination
                            // Inbox, and CopyTo transfers the source properties into it. Save
                            // writes it to the store, and NumberOfRulesCreated only counts copies
                            // that got through Save.
                            var cpy = destFolder.HiddenItems.Add("IPM.Rule.Message");
                            obj.CopyTo(cpy);
                            cpy.Save();
                            statistics.NumberOfRulesCreated += 1;
                            ClientAppLogging.Log(string.Format("Add hidden message {0} {1}", messageClass, subject), System.Diagnostics.TraceEventType.Verbose);
                        }
                        catch (Exception)
                        {
                            // A failed rule sets failure but does not stop the loop, so the
                            // remaining rules are still tried. NumberOfRulesInSource minus
                            // NumberOfRulesCreated gives the number of failures.
                            failure = true;
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Failed);
                            ClientAppLogging.Log(string.Format("Failed to migrate hidden message {0} {1}", messageClass, subject), System.Diagnostics.TraceEventType.Error, 2000444);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures opening either Inbox or enumerating hidden items end the whole copy and
                // leave the status Failed.
                failure = true;
                ClientAppLogging.Log("Unable to copy rules", e, System.Diagnostics.TraceEventType.Error, 2000445);
            }
            if (!failure)
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Completed);
            }
        }

        /// <summary>
        /// Clear autocomplete items for the target profile in Exchange
        /// </summary>
        private bool ClearAutocompleteItems(RDOSession session)
        {
            try
            {
                // The nicknames are resolved with the lookup fallback in GetNickNamesForProfile,
                // and the clearing overload is then given this session's profile name for its log
                // and report text.
                var targetNickNames = GetNickNamesForProfile(session);
                return ClearAutocompleteItems(targetNickNames, session.ProfileName);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception clearing all autocompletes in destination profile", ex, System.Diagnostics.TraceEventType.Error, 7575757);
            }
            // Reached only when resolving the nicknames throws. A throw inside the other overload
            // is caught there and also yields false.
            return false;
        }

        /// <summary>
        /// Clear autocomplete items for the target profile in Exchange
        /// </summary>
        private bool ClearAutocompleteItems(RDONicknames targetNickNames, string profileName)
        {
            try
            {
                // Count is read before Clear so the log and report can state how many entries were
                // erased. A null nicknames object throws here and leads to false.
                int count = targetNickNames.Count;
                ClientAppLogging.Log(string.Format("Clearing all {0} autocompletes in profile '{1}'", count, profileName), System.Diagnostics.TraceEventType.Verbose);

                // Note - removing LegacyDNs could be left to a separate and specific routine ClearLegacyDNEntriesFromAutocomplete(session)
                //        since it might also break the connection to the Outlook cache, which in turn can lead to symptoms of
                //        Outlook 16.0 with Redemption anomalies. The automatic clearing should be limited to the Destination store.
                targetNickNames.Clear();
                // Clear empties the list, and Save writes the emptied list back to the profile.
                targetNickNames.Save();

                string summary = string.Format("Cleared all {0} autocompletes in profile '{1}'", count, profileName);
                ClientAppLogging.Log(summary, System.Diagnostics.TraceEventType.Verbose);
                // The issue report marks both the single issue and the report as a whole with the
                // Full intervention level. true is returned only after the report has been sent
                // without an exception.
                IssueReport issueReport = new IssueReport(summary, false);
                issueReport.AddIssue(string.Format("Erased {0} items", count), InterventionLevelEnum.Full);
                issueReport.interventionLevel = InterventionLevelEnum.Full;
                _clientOperations.SendIssueReport(issueReport);
                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception clearing all autocompletes in destination profile", ex, System.Diagnostics.TraceEventType.Error, 7575757);
            }
            return false;
        }

        /// <summary>
        /// Retrieves the Nick Names for a profile using the Redemption library
        /// </summary>
        private RDONicknames GetNickNamesForProfile(RDOSession session)
        {
            // The session's default nicknames are tried first. An exception from this call is not
            // caught here and reaches the caller's own catch.
            var nickNames = session.GetNicknames();
            try
            { // try getting nicknames by name w/o profile; might fail for unrecognized profile
                // The lookup by explicit profile name is tried only when the default result is
                // null or empty. If that lookup throws, the first result is kept, so the method
                // can still return null or an empty list.
                if (nickNames == null || nickNames.Count == 0)
                { // odd behavior, if MAPIOBJECT has nicknames object, but empty and this works, use it.
                    nickNames = session.GetNicknames(session.ProfileName);
                }
            }
            catch (Exception)
            { // allow to fail silently
            }

            return nickNames;
        }

        /// <summary>
        /// Builds the "Name &lt;SMTP address&gt;" entry to add, falling back to the name or address alone
        /// </summary>
        private static string GetSMTPEntryToAdd(string Name, string DisplayName, string SMTPAddress)
        {
            try
            {
                // The name is chosen in order: Name, then DisplayName, then the address alone. If
                // all three are empty, the empty SMTPAddress itself is returned.
                string candidateName = Name;
                if (string.IsNullOrEmpty(candidateName))
                {
                    candidateName = DisplayName;
                }
                if (string.IsNullOrEmpty(candidateName))
                {
                    return SMTPAddress;
                }
                if (string.IsNullOrEmpty(SMTPAddress))
                {
                    return candidateName;
                }
                // Matching is case-insensitive: the address is lowercased here and the name is
                // lowercased where it is compared.
                string candidateLower = SMTPAddress.ToLower();

                // Removes a "(address)" suffix already in the name. Example: Name "Desk (x@y)"
                // with address "X@Y" gives Pos 5, and "Desk " plus "(x@y)" with "(x@y)" replaced
                // by "" becomes "Desk" after Trim, so the result is "Desk <X@Y>". Text after the
                // first '(' is lowercased as a side effect.
                if (candidateName.Contains("(") && candidateName.ToLower().Contains(candidateLower))
                {
                    int Pos = candidateName.IndexOf('(');
                    candidateName = candidateName.Substring(0, Pos) + candidateName.Substring(Pos).ToLower().Replace(String.Format("({0})", candidateLower), "");
                    candidateName = candidateName.Trim();
                }
                // A name that is just the address, ignoring case, adds nothing, so the bare
                // address is returned instead of "x@y <x@y>".
                if (candidateName.ToLower() == candidateLower)
                {
                    return SMTPAddress;
                }
                // Microsoft Exchange doesn't like the @ in displaynames - appears to consider it a typo in the SMTP address
                if (candidateName.Contains("@"))
                {
                    // Example: a name "x@y" with a different address becomes "x at y", giving "x
                    // at y <address>".
                    candidateName = candidateName.Replace("@", " at ");
                }
                // SMTPAddress is known to be non-empty here, because of the check above, so this
                // returns the "Name <address>" form.
                if (!string.IsNullOrEmpty(SMTPAddress))
                {
                    return string.Format("{0} <{1}>", candidateName, SMTPAddress);
                }
                return candidateName;
            }
            catch (Exception)
            {
                // If anything throws, the raw Name and address are combined without the cleanup
                // above.
                return string.Format("{0} <{1}>", Name, SMTPAddress);
            }
        }

        /// <summary>
        /// Checks for x500 references to Exchange in the Global Address List. If it finds any
        /// we need to report back for possible intervention
        /// </summary>
        private bool AreThereLegacyExchangeEntriesInAddressBook(RDOSession session)
        {
            bool existingEntries = false;
            try
            {
                // Fetches the address book from the session and passes it to the scanning
                // overload. An exception here is logged and gives false.
                ClientAppLogging.Log("Begin check for AreThereLegacyExchangeEntriesInAddressBook", System.Diagnostics.TraceEventType.Verbose);
                var addressBook = session.AddressBook;
                existingEntries = AreThereLegacyExchangeEntriesInAddressBook(addressBook);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in AreThereLegacyExchangeEntriesInAddressBook", ex, System.Diagnostics.TraceEventType.Error, 7575757);
            }

            return existingEntries;
        }


        /// <summary>
        /// Checks for x500 references to Exchange in the Global Address List. If it finds any
        /// we need to report back for possible intervention
        /// </summary>
        private bool AreThereLegacyExchangeEntriesInAddressBook(RDOAddressBook addressBook)
        {
            bool existingEntries = false;
            try
            {
                // Scans the default address list and stops at the first qualifying entry. Entries
                // of type "EX" whose address contains neither "o=exchangelabs" nor "cn=mail public
                // folder" (case-insensitive) count as legacy. Other EX entries, non-EX entries and
                // null entries are ignored.
                foreach (RDOAddressEntry entry in addressBook.DefaultAddressList.AddressEntries)
                {
                    if (entry != null)
                    {
                        if (entry.Type == "EX")
                        {
                            if (!entry.Address.ToLower().Contains("o=exchangelabs") && !entry.Address.ToLower().Contains("cn=mail public folder"))
                            {
                                ClientAppLogging.Log(string.Format("AreThereLegacyExchangeEntriesInAddressBook found an Exchange Address entry for Name: '{0}' Entry Address: '{1}' Alias: '{2}' SMTPAddress: '{3}' Type: {4}", entry.Name, entry.Address, entry.Alias, entry.SMTPAddress, entry.Type), System.Diagnostics.TraceEventType.Verbose);
                                existingEntries = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception mid-scan can only occur before a match was found, since a match
                // breaks out of the loop. The result is therefore false, and the "did not find"
                // line below is also logged.
                ClientAppLogging.Log("Exception in AreThereLegacyExchangeEntriesInAddressBook", ex, System.Diagnostics.TraceEventType.Error, 7575757);
            }

            if (!existingEntries)
            {
                ClientAppLogging.Log(string.Format("AreThereLegacyExchangeEntriesInAddressBook did not find any Exchange Address entries.", System.Diagnostics.TraceEventType.Verbose), System.Diagnostics.TraceEventType.Verbose);
            }

            return existingEntries;
        }
        /// <summary>
        /// Checks for x500 references to Exchange in the Nicknames which might break Outlook
        /// </summary>
        private bool AreThereLegacyDNEntriesInAutocomplete(RDOSession session)
        {
            bool existingEntries = false;
            try
            {
                // Resolves nicknames with the same fallback as the clearing path. A null result
                // makes the foreach in the overload throw, which that overload catches and turns
                // into false.
                var nickNames = GetNickNamesForProfile(session);
                existingEntries = AreThereLegacyDNEntriesInAutocomplete(nickNames, session);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in AreThereLegacyDNEntriesInAutocomplete", ex, System.Diagnostics.TraceEventType.Error, 7575757);
            }

            return existingEntries;
        }

        /// <summary>
        /// Checks for x500 references to Exchange in the Nicknames which might break Outlook
        /// </summary>
        private bool AreThereLegacyDNEntriesInAutocomplete(RDONicknames nickNames, RDOSession session)
        {
            bool existingEntries = false;
            // Unlike the address book check, this scan does not stop at the first match. Every
            // qualifying nickname adds an issue to this one report, and the report is sent only if
            // at least one was found.
            IssueReport issueReport = new IssueReport("LegacyDNEntries found InAutocomplete", false);
            try
            {
                foreach (RDONickName nickName in nickNames)
                {
                    // SafeGetAddressEntry turns each nickname into an address entry. Nicknames
                    // that give null are skipped.
                    RDOAddressEntry addressEntry = SafeGetAddressEntry(nickName);
                    if (addressEntry != null)
                    {
                        // An entry qualifies by the same rule as the address book check: type "EX"
                        // with neither excluded marker in its address.
                        if (addressEntry.Type == "EX")
                        {
                            if (!addressEntry.Address.ToLower().Contains("o=exchangelabs") && !addressEntry.Address.ToLower().Contains("cn=mail public folder"))
                            {
                                existingEntries = true;
                                string message = string.Format("LegacyDN entry was found for Name: '{0}' Entry Address: '{1}' Alias: '{2}' SMTPAddress: '{3}' Type: {4}", addressEntry.Name, addressEntry.Address, addressEntry.Alias, addressEntry.SMTPAddress, addressEntry.Type);
                                ClientAppLogging.Log(message, System.Diagnostics.TraceEventType.Verbose);
                                issueReport.AddIssue(message, InterventionLevelEnum.Full);
                                // Look up the entry again by its ID, bypassing the cache
                                var addressEntryCopy = session.GetAddressEntryFromID(addressEntry.EntryID, Common.Constants.ADDRESS_ENTRY.MAPI_BEST_ACCESS + Common.Constants.ADDRESS_ENTRY.MAPI_NO_CACHE);
                                if (addressEntryCopy != null)
                                {
                                    if (!string.Equals(addressEntryCopy.Address, addressEntry.Address, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        ClientAppLogging.Log(string.Format("A different address was found via MAPI_NO_CACHE for Name: '{0}' Entry Address: '{1}' Alias: '{2}' SMTPAddress: '{3}' Type: {4}", addressEntryCopy.Name, addressEntryCopy.Address, addressEntryCopy.Alias, addressEntryCopy.SMTPAddress, addressEntryCopy.Type), System.Diagnostics.TraceEventType.Verbose);
                                    }
                                }
                                else
                                {
                                    ClientAppLogging.Log(string.Format("Address entry was not found via MAPI_NO_CACHE.", Array.Empty<object>()), System.Diagnostics.TraceEventType.Verbose);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the scan, but matches found before it are kept. Those matches
                // are still reported below and returned as true.
                ClientAppLogging.Log("Exception in AreThereExchangeEntriesInAutocomplete", ex, System.Diagnostics.TraceEventType.Error, 7575757);
            }

            if (existingEntries)
            { // then send report to flag for review and possible intervention
                _clientOperations.SendIssueReport(issueReport);
            }

            return existingEntries;
        }

        /// <summary>
        /// Checks for and cleans out x500 references to Exchange in the Nicknames which might break Outlook
        /// </summary>
        private bool CleanLegacyDNEntriesFromAutocomplete(RDOSession session)
        {
            bool existingEntries = false;
            try
            {
                // Resolves nicknames with the shared fallback, then passes them and the session to
                // the cleaning overload, whose result is returned. If resolution or cleaning
                // throws, the exception is logged and the result is false.
                var nickNames = GetNickNamesForProfile(session);
                existingEntries = CleanLegacyDNEntriesFromAutocomplete(nickNames, session);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in CleanLegacyDNEntriesFromAutocomplete", ex, System.Diagnostics.TraceEventType.Error, 7575757);
            }

            return existingEntries;
        }
    }
}
