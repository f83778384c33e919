/*
 * Captures a source Outlook profile's autocomplete entries and its default new and reply
 * signatures into a persisted EmailData object. It also retries copying captured autocomplete
 * items into a destination session. CaptureEmailData opens a Redemption session on the named
 * profile. It adopts the MAPI session of a running Outlook when that session's profile name
 * matches, and otherwise logs on itself. It then passes the session to the autocomplete and
 * signature capture steps. Signature capture writes text, an error reason and a captured flag
 * straight onto EmailData, and CaptureEmailData reads those fields back to build the issue report
 * it sends.
 */
using AsyncPipes;
using GALLANIX.Common.Types;
using MigrationEngine;
using Redemption;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;

namespace Outlook2016Migrator
{
    public partial class RedemptionManager
    {
        #region Autocomplete Signature Settings Capture

        /// <summary>
        /// Copies the account's new-message and reply signatures into emailData, and keeps any
        /// earlier non-empty value when the account now yields an empty one. Returns true when
        /// either field was written, which includes writing an empty string into a field that was
        /// still empty. Returns false for a null account, on an exception, or when both reads were
        /// empty and earlier values were kept.
        /// </summary>
        private bool CaptureSignatureSettings(RDOAccount sourceAcct, BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects.EmailData emailData)
        {
            bool capturedData = false;

            // Set before any work, so a null account or a thrown exception leaves a non-empty
            // reason behind. It is cleared only after both reads finish.
            emailData.SignatureErrorReason = "Unknown";

            if (sourceAcct == null)
            {
                ClientAppLogging.Log($"Can't capture signature settings from empty source profile account", TraceEventType.Warning);
                // leave SignatureErrorReason as Unknown
                return false;
            }

            try
            {
                ClientAppLogging.Log($"Begin capture of signature settings from account '{_redemptionHelper.SafeGetAccountName(sourceAcct)}'");
                // Property tags used as keys into the account's Fields collection, read below for
                // the new and reply signatures.
                int newSigPropID = 0x001500FF;
                int replySigPropID = 0x001600FF;

                var defaultSignature = sourceAcct.Fields[newSigPropID];
                // Example: if an earlier run stored "Regards" and the account now yields null or
                // "", the third branch keeps "Regards" and this field does not count toward the
                // return value.
                if (!string.IsNullOrEmpty(defaultSignature as String))
                {
                    emailData.DefaultSignatureNew = defaultSignature;
                    capturedData = true;
                }
                else if (string.IsNullOrEmpty(emailData.DefaultSignatureNew))
                {
                    // Normalises a missing value to an empty string, so the field is non-null
                    // after a first capture even when the account has no signature.
                    emailData.DefaultSignatureNew = String.Empty;
                    capturedData = true;
                }
                else
                {
                    ClientAppLogging.Log($"Don't overwrite previously captured default '{emailData.DefaultSignatureNew}' with empty signature");
                }

                var replySignature = sourceAcct.Fields[replySigPropID];
                if (!String.IsNullOrEmpty(replySignature))
                {
                    emailData.DefaultSignatureReply = replySignature;
                    capturedData = true;
                }
                else if (String.IsNullOrEmpty(emailData.DefaultSignatureReply))
                {
                    emailData.DefaultSignatureReply = String.Empty;
                    capturedData = true;
                }
                else
                {
                    ClientAppLogging.Log($"Don't overwrite previously captured reply '{emailData.DefaultSignatureReply}' with empty signature");
                }

                ClientAppLogging.Log($"End capture of signature settings");

                // An empty reason marks success, and CaptureEmailData adds a signature line to its
                // report only when this is non-empty.
                emailData.SignatureErrorReason = "";
                // This can be true while the method returns false, when both reads were empty and
                // earlier values were kept.
                emailData.DefaultSignaturesCaptured = true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Error capturing the signature settings from the existing profile account '{sourceAcct.Name}'", ex, TraceEventType.Error, 2000401);
                emailData.SignatureErrorReason = "Could not capture signature settings due to " + ex.Message;
            }

            return capturedData;
        }

        /// <summary>
        /// Signs in to the profile if needed
        /// </summary>
        public bool CaptureEmailData(string sourceProfileName, BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects.EmailData emailData, int taskNumber, ref string reason, bool includeAutocompleteItems = true, bool includeSignatures = true)
        {
            // Returns false only when autocomplete capture reports failure or the inner block
            // throws. Signature problems alone appear in the report but do not fail the call. The
            // ref reason is overwritten by the logon error branches but elsewhere is only filled
            // when still empty.
            ClientAppLogging.Log($"Capture autocomplete and signature settings from source profile '{sourceProfileName}'.", TraceEventType.Verbose);
            var failed = false;
            string resultClassificationString;
            var detailedResults = new StringBuilder();
            try
            {
                RDOSession sourceSession = null;
                var didLogon = false;
                // An empty or "N/A" profile name skips all capture, yet the method still sends a
                // "Data capture completed" report and returns true.
                bool bNoProfile = (string.IsNullOrEmpty(sourceProfileName) || sourceProfileName == "N/A");
                try
                {
                    if (!bNoProfile)
                    {
                        // A fresh session has no MAPI object and stays unattached unless the
                        // running Outlook's session is adopted below.
                        sourceSession = RedemptionLoader.new_RDOSession();
                        if (OutlookProcess.isOutlookOpen())
                        {
                            //Attempt to use existing session
                            try
                            {
                                ClientAppLogging.Log("Attempt to use existing session");
                                // Obtains an Outlook Application object so that its already-open
                                // MAPI session can be shared instead of logging on a second time.
                                var sourceOutlookApp = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(typeof(Microsoft.Office.Interop.Outlook.Application));
                                sourceSession.MAPIOBJECT = sourceOutlookApp.Session.MAPIOBJECT;
                                // When the running Outlook has another profile open, the adopted
                                // session is replaced with a fresh one, so the code logs on to the
                                // right profile separately.
                                if (sourceSession.ProfileName != sourceProfileName) // guard against using the wrong profile
                                {
                                    ClientAppLogging.Log($"Existing session is with profile '{sourceSession.ProfileName}' - which is not the source profile '{sourceProfileName}'");
                                    sourceSession = RedemptionLoader.new_RDOSession();
                                }
                            }
                            catch (Exception ex)
                            {
                                ClientAppLogging.Log($"Attempt to use existing session failed for profile '{sourceProfileName}'", ex, TraceEventType.Error, 7575757);
                                // Any failure while adopting the running session falls back to a
                                // fresh, unattached session and a normal logon.
                                sourceSession = RedemptionLoader.new_RDOSession();
                            }
                        }
                        // MAPIOBJECT is set only when Outlook's session was adopted. In that case
                        // didLogon stays false, so the finally block never logs off Outlook's own
                        // session.
                        if (sourceSession.MAPIOBJECT != null)
                        {
                            ClientAppLogging.Log($"Using existing session for profile '{sourceSession.ProfileName}'");
                        }
                        else
                        {
                            didLogon = true;
                            try
                            {
                                ClientAppLogging.Log($"Logon to source session on profile '{sourceProfileName}' for pre-capture.", TraceEventType.Verbose);
                                // Turns off the short MAPI timeout before logging on.
                                sourceSession.MAPITimeoutShort = false;
                                sourceSession.Logon(ProfileName: sourceProfileName);
                            }
                            catch (Exception e)
                            {
                                // Timeout and MAPI_E_CALL_FAILED, recognised by text in the
                                // exception string, each get one retry after a five-second pause.
                                // Any other error throws at once. The error code stays in reason
                                // even if the retry succeeds.
                                if (e.ToString().Contains("MAPI_E_TIMEOUT"))
                                {
                                    reason = "MAPI_E_TIMEOUT";
                                    ClientAppLogging.Log($"Timeout exception while signing in to source profile '{sourceProfileName}' for pre-capture.", TraceEventType.Error, 2100341);
                                    Thread.Sleep(5000);
                                    try
                                    {
                                        ClientAppLogging.Log($"Logon to source session on profile '{sourceProfileName}' for pre-capture after initial timeout.", TraceEventType.Error, 2100342);
                                        sourceSession.Logon(ProfileName: sourceProfileName);
                                    }
                                    catch (Exception fe)
                                    {
                                        ClientAppLogging.Log($"Exception while signing into source profile '{sourceProfileName}' for pre-capture.", fe, TraceEventType.Error, 2100343);
                                        throw new Exception("Encountered an error signing in source profile during pre-capture.", e);
                                    }
                                }
                                else if (e.ToString().Contains("MAPI_E_CALL_FAILED"))
                                {
                                    reason = "MAPI_E_CALL_FAILED";
                                    ClientAppLogging.Log($"MAPI_E_CALL_FAILED exception while signing in to source profile '{sourceProfileName}' for pre-capture.", TraceEventType.Error, 2100341);
                                    Thread.Sleep(5000);
                                    try
                                    {
                                        ClientAppLogging.Log($"Signing in to source profile '{sourceProfileName}' for pre-capture after initial MAPI_E_CALL_FAILED.", TraceEventType.Error, 2100342);
                                        sourceSession.Logon(ProfileName: sourceProfileName);
                                    }
                                    catch (Exception fe)
                                    {
                                        ClientAppLogging.Log($"Exception while signing into source profile '{sourceProfileName}' for pre-capture.", fe, TraceEventType.Error, 2100343);
                                        throw new Exception("Encountered an error signing in source profile during pre-capture.", e);
                                    }
                                }
                                else
                                {
                                    reason = "Could not sign in to source profile";
                                    ClientAppLogging.Log($"Error while signing in to source profile '{sourceProfileName}' during pre-capture.", e, TraceEventType.Error, 2000344);
                                    throw new Exception("Encountered an error signing in source profile during pre-capture.", e);
                                }
                            }
                        }
                        // The capture time is stamped after each part that succeeds, so a
                        // successful signature capture overwrites the autocomplete stamp.
                        if (includeAutocompleteItems)
                        {
                            if (CaptureAutocompleteItems(sourceSession, emailData, taskNumber))
                            {
                                emailData.EmailDataCapturedAt = DateTime.UtcNow;
                            }
                            else
                            {
                                failed = true;
                            }
                        }
                        if (includeSignatures)
                        {
                            // didLogon tells signature capture whether this session was opened
                            // here or adopted from Outlook.
                            if (CaptureSignatureSettingsFromMatchingStoreAccount(sourceSession, emailData, didLogon))
                            {
                                ClientAppLogging.Log($"Captured signature settings Default: '{emailData.DefaultSignatureNew}' Reply: '{emailData.DefaultSignatureReply}'");
                                emailData.EmailDataCapturedAt = DateTime.UtcNow;
                            }
                            else
                            {
                                ClientAppLogging.Log($"Signature settings not captured due to: {emailData.SignatureErrorReason}");
                            }
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log($"No source profile for pre-capture.");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions rethrown from the logon branches wrap the original error, so the
                    // inner exception is logged with the outer message.
                    if (ex.InnerException != null)
                    {
                        ClientAppLogging.Log("Exception while attempting to pre-capture to new profile. " + ex.Message, ex.InnerException, TraceEventType.Error, 2100398);
                    }
                    else
                    {
                        ClientAppLogging.Log("Exception while attempting to pre-capture new profile.", ex, TraceEventType.Error, 2100399);
                    }
                    // Keeps a more specific reason already set by a logon branch.
                    if (String.IsNullOrEmpty(reason)) reason = ex.Message;
                    failed = true;
                    // Copies the general reason into each part's reason only when that part has
                    // not recorded its own.
                    if (string.IsNullOrEmpty(emailData.SignatureErrorReason))
                    {
                        emailData.SignatureErrorReason = reason;
                    }
                    if (string.IsNullOrEmpty(emailData.AutocompleteErrorReason))
                    {
                        emailData.AutocompleteErrorReason = reason;
                    }
                    // Reports the failure to the progress display for this task.
                    UpdateProgress(Resources.UpdateProgress_Count_Autocomplete_Items_in_Source, -1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                }
                finally
                {
                    // Runs on success and on failure, and releases only sessions this method
                    // logged on.
                    if (sourceSession != null && didLogon)
                    {
                        sourceSession = _redemptionHelper.SafeLogOffAndReleaseSession(sourceSession, "CaptureEmailData");
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format($"Exception during pre-capture"), ex, TraceEventType.Error, 7575757);
                if (String.IsNullOrEmpty(reason)) reason = ex.Message;

                UpdateProgress(Resources.UpdateProgress_Count_Autocomplete_Items_in_Source, -1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
            }
            // The report text is built from the reason fields that the capture steps left on
            // emailData.
            resultClassificationString = "Data capture completed";
            detailedResults.Clear();
            if (failed)
            {
                resultClassificationString = "Data capture failed";
                detailedResults.AppendLine($"Autocomplete error reason: {emailData.AutocompleteErrorReason}");
            }
            else
            {
                detailedResults.AppendLine($"Autocomplete captured {emailData.AutocompleteItems.Count} items");
            }
            if (!String.IsNullOrEmpty(emailData.SignatureErrorReason))
            {
                detailedResults.AppendLine($"Signature error reason: {emailData.SignatureErrorReason}");
            }
            if (!String.IsNullOrEmpty(reason))
            {
                detailedResults.AppendLine(reason);
            }
            IssueReport issueReport;
            issueReport = new IssueReport(resultClassificationString, false);
            issueReport.AddIssue(detailedResults.ToString(), InterventionLevelEnum.none);
            // A report is sent on every call, including failures and the no-profile case.
            _communications.SendIssueReport(issueReport);

            return (!failed);
        }
        #endregion
        /// <summary>
        /// Makes one copy attempt. Only when it fails with exactly the reason "Exception saving
        /// nicknames" does it try once more, with internet-account folder checking on and both
        /// legacy-entry checks off. Any other failure is returned without a retry, and after a
        /// retry its result is returned.
        /// </summary>
        private bool CopyAutoCompleteItemsFromEmailDataWithRetry(RDOSession destinationSession, MigrationEngine.ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults, int taskNumber, bool withGAL = false, bool checkAddressBookForLegacyEntries = false, bool checkDestinationForLegacyEntries = false)
        {
            // Filled by the out parameter and compared as an exact string to decide whether to
            // retry.
            string reason = "";
            var checkForInternetAccountFolders = false;
            bool autocompleteCopySucceeded = CopyAutoCompleteItemsFromEmailData(destinationSession, statistics, detailedMigrationResults, taskNumber, out reason, withGAL, checkForInternetAccountFolders, checkAddressBookForLegacyEntries, checkDestinationForLegacyEntries);

            if (!autocompleteCopySucceeded && reason == "Exception saving nicknames")
            {
                checkForInternetAccountFolders = true;
                autocompleteCopySucceeded = CopyAutoCompleteItemsFromEmailData(destinationSession, statistics, detailedMigrationResults, taskNumber, out reason, withGAL, checkForInternetAccountFolders, false, false);
            }

            return autocompleteCopySucceeded;
        }
    }
}
