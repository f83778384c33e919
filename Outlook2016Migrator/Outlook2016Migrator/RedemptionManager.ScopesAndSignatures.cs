/*
 * Decides which mailbox data the migration covers and captures signature settings from a profile's
 * accounts. FolderInAllowedScope maps a folder's default message class, and for mail folders its
 * entry ID or name, to a scope label, then checks that label against configuration.Scopes. The
 * category, rule and any-data checks read the same Scopes collection.
 * CaptureSignatureSettingsFromMatchingStoreAccount walks the session's accounts and stops at the
 * first one that CaptureSignatureSettings accepts, recording a reason on the email data when none
 * is captured.
 */
namespace Outlook2016Migrator {
    using System;
    using System.Linq;
    using ADODB;
    using BravoTro.MigrationAssistant.Common.Constants;
    using Microsoft.Win32;
    using Redemption;
    using BravoTro.MigrationAssistant.Common;
    using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
    using BravoTro.MigrationAssistant.Helpers.Logging;

    using BravoTro.MigrationAssistant.ClientFramework;
    using BravoTro.MigrationAssistant.WebServiceObjects;
    using BravoTro.MigrationAssistant.Helpers;


    public partial class RedemptionManager {
        /// <summary>
        /// Returns true only for a non-null folder whose label is in Scopes. sFolderType stays
        /// "Unknown" for a null folder, an unlisted message class, or a class that throws when
        /// read.
        /// </summary>
        bool FolderInAllowedScope(Common.Configuration configuration, RDOFolder folder, out string sFolderType) {
            sFolderType = "Unknown";

            string sFolderName = folder?.Name;
            // The first branch catches a null name and the second only an empty one. Each writes a
            // placeholder onto the folder so that later reads of folder.Name, such as the Sync
            // Issues comparison and the catch log, see text.
            if (folder != null && sFolderName == null) {
                ClientAppLogging.Log(string.Format("Mailbox folder name is null. Type is '{0}'", folder.DefaultMessageClass), System.Diagnostics.TraceEventType.Error);
                folder.Name = "<source folder name read error>";
            } else if (folder != null && string.IsNullOrEmpty(sFolderName)) {
                ClientAppLogging.Log(string.Format("Mailbox folder name is empty. Type is '{0}'", folder.DefaultMessageClass), System.Diagnostics.TraceEventType.Error);
                folder.Name = "<source folder name was blank>";
            }

            if (folder != null) {
                try {
                    // Lowercasing makes the match case-insensitive, so "IPM.Appointment" becomes
                    // "ipm.appointment" and maps to "Calendar". Matching is exact, so a class such
                    // as "IPM.Note.Custom" matches no case and stays "Unknown".
                    switch (folder.DefaultMessageClass.ToLowerInvariant()) {
                        case "ipm.note":
                        case "ipm.imap": // Inbox Fwding Use IMAP folders... & 'My Contact list' which is a read-only memory view of the Outlook Contacts
                            // Deleted and Sent folders are found by EntryID before any name test.
                            // Sync Issues matches either the English name or the localized
                            // resource name, ignoring case.
                            if (folder.EntryID.Equals(DeletedFolderID)) { sFolderType = "Deleted Items"; } else if (folder.EntryID.Equals(SentFolderID)) { sFolderType = "Sent Items"; } else if (folder.Name.Equals("SYNC ISSUES", StringComparison.InvariantCultureIgnoreCase) || folder.Name.Equals(BravoTro.MigrationAssistant.Common.Properties.Resources.FolderName_SyncIssues, StringComparison.InvariantCultureIgnoreCase)) { sFolderType = "Sync Issues"; } else { sFolderType = "Mail"; }
                            break;
                        case "ipm.activity":
                        case "ipm.journal":
                        case "ipm.task":
                            sFolderType = "Tasks";
                            break;
                        case "ipm.appointment":
                            sFolderType = "Calendar";
                            break;
                        case "ipm.stickynote":
                            sFolderType = "Notes";
                            break;
                        case "ipm.contact":
                            sFolderType = "Contacts";
                            break;
                    }
                } catch (Exception ex) {
                    ClientAppLogging.Log(string.Format("Exception on Mailbox folder '{0}'. Type could not be read", folder.Name), ex, System.Diagnostics.TraceEventType.Error);
                }

                // A Contacts folder is in scope only if Scopes holds the exact string "Contacts".
                if (configuration.Scopes.Contains(sFolderType)) { return true; }
            } else
                ClientAppLogging.Log(string.Format("FolderInAllowedScope called with null folder"), System.Diagnostics.TraceEventType.Error);

            return false;
        }

        bool AreCategoriesInScope(Common.Configuration configuration) {
            return ((configuration.Scopes.Contains("Categories")));
        }

        bool AreRulesInScope(Common.Configuration configuration) {
            return ((configuration.Scopes.Contains("Rules")));
        }

        bool IsAnyDataInScope(Common.Configuration configuration) {
            return BravoTro.MigrationAssistant.Common.Constants.OutlookConstants.IsAnyDataInScope(configuration.Scopes);
        }

        /// <summary>
        /// SignatureErrorReason starts as "Unknown". It becomes "No Source Accounts" when the
        /// session has no accounts, or the exception message when capture throws.
        /// </summary>
        public bool CaptureSignatureSettingsFromMatchingStoreAccount(RDOSession profileSession, BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects.EmailData emailData, bool releaseObjects) {
            bool bSetMadeOkay = false;
            emailData.SignatureErrorReason = "Unknown";
            try {
                RDOAccounts oAccounts = profileSession.Accounts;
                if (oAccounts != null && oAccounts.Count > 0) {
                    if (oAccounts.Count > 0) {
                        // Redemption collections are indexed from 1, so the loop runs from 1 to
                        // Count.
                        for (int iLoop = 1; iLoop <= oAccounts.Count; iLoop++) {
                            RDOAccount oAccount = (RDOAccount)oAccounts.Item(iLoop);
                            if (CaptureSignatureSettings(oAccount, emailData))
                                bSetMadeOkay = true;
                            // The account is released before the success check, so the account
                            // that succeeds is also released when releaseObjects is set.
                            if (releaseObjects)
                                _redemptionHelper.SafeReleaseComObject(oAccount);
                            if (bSetMadeOkay)
                                break;
                        }
                    }
                } else
                    emailData.SignatureErrorReason = "No Source Accounts";
            } catch (Exception ex) {
                // The exception is logged and turned into a reason instead of rethrown, so the
                // caller gets false.
                ClientAppLogging.Log("Error capturing signature settings - ignore", ex, System.Diagnostics.TraceEventType.Error, 2000392);
                emailData.SignatureErrorReason = "Unable to capture signature settings due to " + ex.Message;
            }

            return bSetMadeOkay;
        }
    }
}
