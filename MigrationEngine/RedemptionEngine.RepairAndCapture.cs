/*
 * Repairs an Outlook profile and captures autocomplete and signature data from a source profile
 * through Redemption MAPI sessions. RepairProfile closes Outlook if it is running, starts the
 * Windows automation loop unless the caller already has, reconfigures the profile, then reopens
 * Outlook and waits. It stops automation in its finally block only if it started it itself.
 * CaptureEmailData either attaches to the running Outlook session when its profile matches the
 * source, or logs on a new session with one retry for timeout and call-failed errors. It then
 * captures the data, logs off only a session it logged on itself, and sends an issue report on
 * every path.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace MigrationEngine {
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter {
        #region IMigrationEngine members

        #region RepairProfile

        /// <summary>
        /// Returns true only when ConfigureProfile finishes without throwing; reason is filled when
        /// Outlook cannot be closed or an exception occurs. A caller already running the automation
        /// loop passes automationIsAlreadyStarted so that this method neither starts nor stops it.
        /// </summary>
        public bool RepairProfile(ProfMan.Profile profileToRepair, string repairingProfileName, string userName,
            string destpw, string emailAddress, string server, string proxy, string certPrinName,
            bool serverIsConnectionPoint, bool cacheModeOn, out string reason, bool automationIsAlreadyStarted = false,
            bool reopenOutlook = true) {
            var result = false;
            // Records ownership of the automation loop so the finally block stops it only when
            // this call started it, leaving a caller's loop running.
            var startedWindowsAutomation = false;
            reason = "";
            ClientAppLogging.Log(
                $"Profile repair data. User: {userName} Server: {server} Proxy: {proxy} Email Address: {emailAddress} CertPrinName: {certPrinName}",
                TraceEventType.Verbose);

            try {
                if (OutlookProcess.isOutlookOpen()) {
                    ClientAppLogging.Log("Close Outlook so that profile can be repaired.", TraceEventType.Verbose);
                    //close Outlook, with a 2-minute timeout, also verify Outlook doesn't remain running
                    var closeOutlookResult = OutlookProcess.CloseOutlook(false, 120, 3);
                    // Even when CloseOutlook reports success, Outlook is checked again; if it is
                    // still running the repair is abandoned before any profile change is made.
                    if (closeOutlookResult) {
                        if (OutlookProcess.isOutlookOpen()) {
                            ClientAppLogging.Log("Outlook still didn't close after 120 seconds.",
                                TraceEventType.Verbose);
                            reason = "Could not repair profile since Outlook did not close";
                            return false;
                        }
                    }

                    ClientAppLogging.Log("Outlook has been closed. Now going forward with profile repair.",
                        TraceEventType.Verbose);
                } else {
                    ClientAppLogging.Log("Outlook was not open. Now going forward with profile repair.",
                        TraceEventType.Verbose);
                    // Outlook was not running before the repair, so it is not started afterwards
                    // even if the caller asked for a reopen.
                    reopenOutlook = false;
                }

                // The automation loop runs during ConfigureProfile, which is why it is started
                // only after Outlook has been closed.
                if (!automationIsAlreadyStarted) {
                    startedWindowsAutomation = true;
                    StartWindowsAutomationLoop(true);
                }

                // The version string's prefix chooses the configuration path: for example
                // "16.0.4266" gives isOutlook2016 = true, while "15.0.4420" gives false.
                var outlookVersion = GetOutlookVersionThroughRedemption();
                bool isOutlook2016 = outlookVersion.StartsWith("16");

                // Any exception thrown here skips the next line, so result stays false and the
                // catch block builds the reason.
                ConfigureProfile(profileToRepair, repairingProfileName, userName, emailAddress, server, proxy,
                    certPrinName, isOutlook2016, serverIsConnectionPoint, cacheModeOn, true);
                result = true;

                // Reached only when Outlook was open at the start and the caller allowed
                // reopening.
                if (reopenOutlook) {
                    ClientAppLogging.Log("Re-Open Outlook after repairing profile", TraceEventType.Verbose);

                    // Re-open Outlook
                    if (!OutlookProcess.isOutlookOpen()) {
                        // Added a pause so that things have a chance to settle down before Outlook is restarted
                        Thread.Sleep(3000);
                        // The three-second pause above runs first so the profile changes settle
                        // before Outlook starts.
                        ClientAppLogging.Log("Opening Outlook - normal", TraceEventType.Verbose);
                        // A failed open is only logged; the repair itself has already succeeded
                        // and result stays true.
                        if (!OutlookProcess.openOutlook(false, "")) {
                            ClientAppLogging.Log("Continuing without Outlook", TraceEventType.Error, 7575757);
                        }

                        // Blocks the calling thread for 120,000 ms whether or not Outlook actually
                        // opened, so callers should expect this call to take over two minutes when
                        // reopening.
                        Thread.Sleep(2 * 60000); //2 minute
                        ClientAppLogging.Log("Outlook (re)opened", TraceEventType.Verbose);
                    } else {
                        ClientAppLogging.Log(
                            "Outlook apparently remained open or they reopened it while we repaired it",
                            TraceEventType.Verbose);
                    }

                    ClientAppLogging.Log(
                        $"Office 365 Outlook profile '{repairingProfileName}' is{(result ? "" : " not")} repaired and ready",
                        TraceEventType.Verbose);
                }
            } catch (Exception ex) {
                // Any exception, including one thrown after the profile was configured, makes the
                // method return false.
                result = false;
                // When an inner exception exists it is logged as the cause, with the outer message
                // kept in the log text.
                if (ex.InnerException != null) {
                    ClientAppLogging.Log(
                        $"Error while repairing the Office 365 profile {repairingProfileName} for {userName} ({emailAddress}). {ex.Message}. ",
                        ex.InnerException, TraceEventType.Error, 2000441);
                } else {
                    ClientAppLogging.Log(
                        $"Error while repairing the Office 365 profile {repairingProfileName} for {userName} ({emailAddress}).",
                        ex, TraceEventType.Error, 2000442);
                }

                reason = "Failure to repair profile due to exception: " + ex.ToString();
                if (ex.InnerException != null) {
                    reason = reason + ex.ToString();
                }

                // The specific messages replace the generic reason; "cancelled" in the outer
                // message is checked first, so it wins over MAPI_E_NETWORK_ERROR in the inner
                // exception.
                if (ex.Message.Contains("cancelled")) {
                    reason =
                        "Failure to repair profile due to repeated credentials dialogs which were cancelled resulting in MAPI_E_NETWORK_ERROR. This can be caused by invalid Office 365 credentials, missing Office patches, or network issues.";
                } else if (ex.InnerException != null && ex.InnerException.Message.Contains("MAPI_E_NETWORK_ERROR")) {
                    reason =
                        "Failure to repair profile due to exception MAPI_E_NETWORK_ERROR. This can be caused by missing Office patches or network issues.";
                }
            } finally {
                // Check to make sure Windows Automation was started in this function
                // Stop Windows Automation
                if (startedWindowsAutomation) {
                    // Runs on every exit path, including the early return when Outlook would not
                    // close.
                    StopWindowsAutomationLoop(true);
                }
            }

            // True only if ConfigureProfile completed and no later step threw.
            return result;
        }

        #endregion

        #region CaptureEmailData

        // Capture Email Data
        [HandleProcessCorruptedStateExceptions]
        public bool CaptureEmailData(string sourceProfileName, EmailData emailData,
            int taskNumber,
            ref string reason, bool includeAutocompleteItems = true, bool includeSignatures = true) {
            // The returned value is the inverse of the local result flag, so true means no capture
            // error was recorded.
            ClientAppLogging.Log(
                $"Capture autocomplete and signature settings from source profile '{sourceProfileName}'.",
                TraceEventType.Verbose);
            // Here result is a failure flag: true means autocomplete capture or session setup
            // failed, and the method returns !result.
            var result = false;

            try {
                Redemption.RDOSession newOfflineSession = null;
                // Becomes true only when this method calls Logon itself; the finally block uses it
                // to decide whether to log the session off.
                bool newSessionLoggedOn = false;

                // We don't actually need to log onto a session if sourceProfileName is N/A
                bool sourceProfileNotApplicable = true;
                // A null or empty name keeps the flag true, the same as "N/A": for example null or
                // "N/A" skips capture, while "Main" proceeds.
                if (!string.IsNullOrEmpty(sourceProfileName)) {
                    sourceProfileNotApplicable = (sourceProfileName == "N/A");
                }

                try {
                    if (!sourceProfileNotApplicable) {
                        // A fresh session is created before checking Outlook, so a session object
                        // always exists even when Outlook is closed.
                        newOfflineSession = Redemption.RedemptionLoader.new_RDOSession();

                        // Reuse is attempted only while Outlook is running, since the MAPI object
                        // is taken from Outlook's own session.
                        if (OutlookProcess.isOutlookOpen()) {
                            //try to re-use current session
                            try {
                                ClientAppLogging.Log("Attempt to use existing session",
                                    TraceEventType.Verbose);
                                var app = new Microsoft.Office.Interop.Outlook.Application();
                                // Sharing MAPIOBJECT attaches the Redemption session to Outlook's
                                // logged-on MAPI session instead of logging on separately.
                                newOfflineSession.MAPIOBJECT = app.Session.MAPIOBJECT;
                                // An attached session on a different profile is discarded and
                                // replaced by a fresh one, which leads to a separate Logon on the
                                // source profile below.
                                if (newOfflineSession.ProfileName != sourceProfileName) {
                                    ClientAppLogging.Log(
                                        string.Format(
                                            "Existing session is with profile '{0}' - which is not the source profile '{1}'",
                                            newOfflineSession.ProfileName,
                                            sourceProfileName), TraceEventType.Verbose);
                                    newOfflineSession = Redemption.RedemptionLoader.new_RDOSession();
                                }
                            } catch (Exception ex) {
                                ClientAppLogging.Log(
                                    string.Format("Attempt to use existing session failed for profile '{0}'",
                                        sourceProfileName), ex, TraceEventType.Error, 7575757);
                                // Any failure while attaching falls back to a fresh session, so
                                // the code continues with a Logon.
                                newOfflineSession = Redemption.RedemptionLoader.new_RDOSession();
                            }
                        }

                        // The code treats a non-null MAPIOBJECT as an attached Outlook session;
                        // newSessionLoggedOn stays false, so that session is never logged off
                        // here.
                        if (newOfflineSession.MAPIOBJECT != null) {
                            ClientAppLogging.Log(
                                string.Format("Using existing session for profile '{0}'",
                                    newOfflineSession.ProfileName), TraceEventType.Verbose);
                        } else {
                            //could not use existing session, create a new one
                            newSessionLoggedOn = true;
                            try {
                                ClientAppLogging.Log(
                                    string.Format("Logon to source session on profile '{0}' for pre-capture.",
                                        sourceProfileName), TraceEventType.Verbose);
                                newOfflineSession.MAPITimeoutShort = false;
                                newOfflineSession.Logon(sourceProfileName);
                            } catch (Exception ex) {
                                // Timeout and call-failed errors each get one retry after five
                                // seconds. reason keeps the error code even when the retry
                                // succeeds, so it still appears in the issue report.
                                if (ex.ToString().Contains("MAPI_E_TIMEOUT")) {
                                    reason = "MAPI_E_TIMEOUT";
                                    ClientAppLogging.Log(
                                        string.Format(
                                            "Timeout exception while signing in to source profile '{0}' for pre-capture.",
                                            sourceProfileName), TraceEventType.Error, 2100341);

                                    Thread.Sleep(5000);
                                    try {
                                        ClientAppLogging.Log(
                                            string.Format(
                                                "Logon to source session on profile '{0}' for pre-capture after initial timeout.",
                                                sourceProfileName), TraceEventType.Error, 2100342);
                                        newOfflineSession.Logon(sourceProfileName);
                                    }
                                    catch (Exception retryFailedEx) {
                                        ClientAppLogging.Log(
                                            $"Exception while signing into source profile '{sourceProfileName}' for pre-capture.",
                                            retryFailedEx, TraceEventType.Error, 2100343);
                                        // The thrown exception wraps the first logon error, not
                                        // the retry's, and is handled by the inner catch below.
                                        throw new Exception(
                                            "Encountered an error signing in source profile during pre-capture.", ex);
                                    }
                                } else if (ex.ToString().Contains("MAPI_E_CALL_FAILED")) {
                                    reason = "MAPI_E_CALL_FAILED";
                                    ClientAppLogging.Log(
                                        string.Format(
                                            "MAPI_E_CALL_FAILED exception while signing in to source profile '{0}' for pre-capture.",
                                            sourceProfileName), TraceEventType.Error, 2100341);

                                    Thread.Sleep(5000);
                                    try {
                                        ClientAppLogging.Log(
                                            string.Format(
                                                "Signing in to source profile '{0}' for pre-capture after initial MAPI_E_CALL_FAILED.",
                                                sourceProfileName), TraceEventType.Error, 2100342);
                                        newOfflineSession.Logon(sourceProfileName);
                                    }
                                    catch (Exception retryFailedEx) {
                                        ClientAppLogging.Log(
                                            $"Exception while signing into source profile '{sourceProfileName}' for pre-capture.",
                                            retryFailedEx, TraceEventType.Error, 2100343);
                                        throw new Exception(
                                            "Encountered an error signing in source profile during pre-capture.", ex);
                                    }
                                } else {
                                    // Other logon errors are not retried.
                                    reason = "Could not sign in to source profile";
                                    ClientAppLogging.Log(
                                        string.Format(
                                            "Error while signing in to source profile '{0}' during pre-capture.",
                                            sourceProfileName), ex, TraceEventType.Error, 2000344);
                                    throw new Exception("Encountered an error signing in source profile during pre-capture.",
                                        ex);
                                }
                            }
                        }

                        if (includeAutocompleteItems) {
                            // A false return from CaptureAutocompleteItems marks the whole capture
                            // as failed; a true return stamps the capture time.
                            if (CaptureAutocompleteItems(newOfflineSession, emailData, taskNumber)) {
                                emailData.EmailDataCapturedAt = DateTime.UtcNow;
                            } else {
                                result = true;
                            }
                        }

                        if (includeSignatures) {
                            // A signature failure does not change result; it is only logged here
                            // and shows up in the report through SignatureErrorReason.
                            if (CaptureSignatureSettingsFromMatchingStoreAccount(newOfflineSession, emailData,
                                newSessionLoggedOn)) {
                                ClientAppLogging.Log(
                                    string.Format("Captured signature settings Default: '{0}' Reply: '{1}'",
                                        emailData.DefaultSignatureNew, emailData.DefaultSignatureReply),
                                    TraceEventType.Verbose);
                                emailData.EmailDataCapturedAt = DateTime.UtcNow;
                            } else {
                                ClientAppLogging.Log(
                                    $"Signature settings not captured due to: {emailData.SignatureErrorReason}",
                                    TraceEventType.Verbose);
                            }
                        }
                    } else {
                        // With no source profile nothing is captured, result stays false, and the
                        // method still reports success.
                        ClientAppLogging.Log("No source profile for pre-capture.", TraceEventType.Verbose);
                    }
                } catch (Exception ex) {
                    if (ex.InnerException != null) {
                        ClientAppLogging.Log("Exception while attempting to pre-capture to new profile. " + ex.Message,
                            ex.InnerException, TraceEventType.Error, 2100398);
                    } else {
                        ClientAppLogging.Log("Exception while attempting to pre-capture new profile.", ex,
                            TraceEventType.Error, 2100399);
                    }

                    // A code already set during logon, such as MAPI_E_TIMEOUT, is kept rather than
                    // replaced by the exception message.
                    if (string.IsNullOrEmpty(reason)) reason = ex.Message;
                    // Any exception during session setup or capture counts as a failure of the
                    // whole method.
                    result = true;

                    // We need to set the error reason for both parts because if we failed to even get a session,
                    // then neither was collected and some default value in "" should be recognized as a failure
                    if (string.IsNullOrEmpty(emailData.SignatureErrorReason)) {
                        emailData.SignatureErrorReason = reason;
                    }
                    if (string.IsNullOrEmpty(emailData.AutocompleteErrorReason)) {
                        emailData.AutocompleteErrorReason = reason;
                    }

                    // The same progress update is sent from both catch blocks so the autocomplete
                    // task is reported even when capture did not run.
                    UpdateProgress(Resources.UpdateProgress_Count_Autocomplete_Items_in_Source,
                        -1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false);
                }
                finally {
                    // Only a session this method logged on is released; an attached Outlook
                    // session is left for Outlook to manage.
                    if (newOfflineSession != null && newSessionLoggedOn) {
                        // ReSharper disable once RedundantAssignment
                        newOfflineSession = SafeLogOffAndReleaseSession(
                            newOfflineSession, "CaptureEmailData");
                    }
                }
            }
            catch (Exception ex) {
                // Catches exceptions that escape the inner catch or finally blocks, such as one
                // raised while logging off the session.
                ClientAppLogging.Log("Exception during pre-capture", ex, TraceEventType.Error, 7575757);
                if (string.IsNullOrEmpty(reason)) reason = ex.Message;
                UpdateProgress(Resources.UpdateProgress_Count_Autocomplete_Items_in_Source,
                    -1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false);
            }

            // A report is built and sent on every path, including success and the skipped "N/A"
            // case.
            String issueTitle = "Data capture completed";
            StringBuilder issueStrBld = new StringBuilder();
            // For example, failed autocomplete capture gives the title "Data capture failed" with
            // its error reason, while success gives "Data capture completed" with the captured
            // item count.
            if (result) {
                issueTitle = "Data capture failed";
                issueStrBld.AppendLine($"Autocomplete error reason: {emailData.AutocompleteErrorReason}");
            } else {
                issueStrBld.AppendLine($"Autocomplete captured {emailData.AutocompleteItems.Count} items");
            }
            // Signature errors and the collected reason are added after the autocomplete line
            // whether capture succeeded or failed.
            if (!string.IsNullOrEmpty(emailData.SignatureErrorReason)) {
                issueStrBld.AppendLine($"Signature error reason: {emailData.SignatureErrorReason}");
            }
            if (!string.IsNullOrEmpty(reason)) {
                issueStrBld.AppendLine(reason);
            }
            IssueReport report = new IssueReport(issueTitle, false);
            report.AddIssue(issueStrBld.ToString(), InterventionLevelEnum.none);
            // Sent through _clientOperations before returning, regardless of the outcome.
            _clientOperations.SendIssueReport(report);

            // We say that this function succeeded if it had no errors
            return !result;
        }

        #endregion

        #endregion
    }
}
