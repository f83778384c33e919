/*
 * Checks whether a migration from a source Outlook profile to a destination profile can work,
 * using Redemption sessions and trying the risky steps on a small scale. It signs in to both
 * profiles, reusing a running Outlook session for the source when its profile matches. It then
 * classifies the source stores, scans source and destination, copies one mail item into a new test
 * folder, and tries attaching one shared mailbox or PST to the destination. All findings go into
 * two IssueReport objects, and most steps sit in their own try/catch so that later checks still
 * run after one fails. A blocking failure sets stop and overwrites reason, and the method returns
 * !stop after sending the reports through _clientOperations. The Windows automation loop is
 * started before any sign-in, and the finally block stops it only after both sessions have been
 * logged off.
 */
using GALLANIX.Common.Types;
using GALLANIX.RALDEZO.Common;
using Domain;
using Domain.Model;
using Redemption;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region override from IMigrationEngine
        /// <summary>
        /// Only config.DestinationProfile, taken from the migration settings, is used to sign in to
        /// the destination; destProfileName appears only in log and issue text. reason is
        /// overwritten by each blocking failure, so the caller sees the message of the last one,
        /// not the first.
        /// </summary>
        public bool PreMigrationCheck(string destProfileName, string sourceProfileName, string storeToMigrate, string userName, string destpw, ref string reason)
        {
            bool result = true;
            // Every blocking failure sets this, and the return value is its negation. It also
            // gates the additional-store attach test: once any earlier step has set it, that test
            // is skipped.
            bool stop = false;
            // The main report is always sent at the end. The shared-mailbox report is sent only
            // when the GAL lookups below added entries to it.
            IssueReport issueReport = new IssueReport("Review Pre-check Issue(s)", false);
            IssueReport sharedIssueReport = new IssueReport("Previous Shared Mailbox(es) Not In Destination", false);
            // Shared by ScanDestinationMailbox and ScanSourceMailbox, so both scans add their
            // totals to the same statistics object.
            ClientMigrationStatistics stats = new ClientMigrationStatistics();
            // This outer try catches anything that escapes the inner try/finally, including
            // exceptions thrown while the finally block logs off. That way the reports are still
            // sent and a result is still returned.
            try
            {
                RDOSession destSession = null;
                RDOSession sourceSession = null;
                // Set only after this method itself called Logon on the source. The finally block
                // logs off the source only when this is true, so a session borrowed from a running
                // Outlook is left alone.
                bool didLogon = false;
                // Holds whether the source default store is an Exchange store, or, when there is
                // no default store, whether the profile has an Exchange account. Later, a true
                // value lets a missing data-file store pass without a ConfigRequired issue.
                bool didLogonExchange = false;
                // "N/A" works as a sentinel for no source, as it does for storeToMigrate. When
                // this is true, no source session is created and sourceSession stays null, which
                // the later null checks account for.
                bool isSourceProfileEmpty = string.IsNullOrEmpty(sourceProfileName) || sourceProfileName == "N/A";
                StringBuilder profileList = new StringBuilder();
                // The helper fills profileList. Its return value only chooses the intervention
                // level of the issue that carries the list: false gives NotApplicable, true gives
                // ConfigRequired.
                if (!AppendListOfExistingProfiles(profileList, false, null, null))
                {
                    issueReport.AddIssue(profileList.ToString(), InterventionLevelEnum.NotApplicable);
                }
                else
                {
                    issueReport.AddIssue(profileList.ToString(), InterventionLevelEnum.ConfigRequired);
                }
                ClientAppLogging.Log("Pre-check 2", TraceEventType.Verbose);
                // The flag is set before StartWindowsAutomationLoop runs. If starting the loop
                // throws, the finally block still calls StopWindowsAutomationLoop.
                bool needToStopLoop = false;
                try
                {
                    needToStopLoop = true;
                    // Started before any profile sign-in and kept running until the finally block,
                    // so every Redemption logon and store operation below happens while the loop
                    // runs.
                    StartWindowsAutomationLoop(false);
                    ////
                    // Get config data
                    ////
                    ClientMigrationData preCheckData = _clientOperations.RefreshClientMigrationDataInMemory;

                    // Built only for the two scans. It has no scopes, no date or size cutoffs and
                    // an empty SourceStoreId, so the scans are limited only by MaxStoreSize and
                    // the destination profile name.
                    Configuration config = new Configuration()
                    {
                        DestinationProfile = preCheckData.MigrationSettings.ConfigurationSettings.ProfileName,
                        MaxStoreSize = preCheckData.MigrationSettings.PreReqs.MaxMailBoxSize,
                        Scopes = new List<string>(),
                        SourceStoreId = String.Empty,
                        HistoricAppointmentDateThreshold = null,
                        HistoricMailDateThreshold = null,
                        MigratedMailSizeCutoff_KB = null,
                    };

                    if (config == null)
                    {
                        ClientAppLogging.Log("Configuration could not be constructed as defined during pre-check.", TraceEventType.Error, 2000301);
                        reason = "Migration pre-check failed due to configuration failure.";
                        issueReport.AddIssue(reason, InterventionLevelEnum.TechInterventionRequired);
                        stop = true;
                        throw new Exception("Pre-check can not be completed due to an invalid configuration parameter.");
                    }

                    ClientAppLogging.Log("Pre-check 3", TraceEventType.Verbose);
                    // This is the negation of the CacheModeOff setting, and it is read only by the
                    // log message further down. Example: CacheModeOff = true gives
                    // configCacheModeOff = false, and the log says the mode "will be reconfigured
                    // to be: Off".
                    bool configCacheModeOff = !preCheckData.MigrationSettings.ConfigurationSettings.CacheModeOff;
                    ////
                    // Access the profiles
                    ////
                    destSession = Redemption.RedemptionLoader.new_RDOSession();
                    // foundMigrateFrom will hold the source store whose name equals
                    // storeToMigrate. It is kept unreleased until the end because the size
                    // calculation, the scan and the copy test all use it.
                    RDOStore foundMigrateFrom = null;
                    bool migrateFromDataFile = true;
                    // Set later to the destination default store, but only when that store is an
                    // Exchange mailbox; otherwise it stays null and the destination scan and
                    // cache-mode steps are skipped.
                    RDOExchangeMailboxStore migrateToExchange = null;
                    if (isSourceProfileEmpty)
                    {
                        ClientAppLogging.Log("Source Profile is empty or N/A", TraceEventType.Warning);
                    } else
                    {
                        ClientAppLogging.Log("Pre-check 4", TraceEventType.Verbose);
                        sourceSession = Redemption.RedemptionLoader.new_RDOSession();
                        // When Outlook is running, the code tries to attach to its MAPI session
                        // rather than opening a second logon on the source profile.
                        if (OutlookProcess.isOutlookOpen())
                        {
                            try
                            {
                                ClientAppLogging.Log(String.Format("Attempt to use existing session for pre-check"), TraceEventType.Verbose);
                                // Activator section
                                Type outlookType = typeof(Microsoft.Office.Interop.Outlook.Application);
                                // The add-ins are listed and logged before the session is
                                // attached, so the log shows them even if attaching fails.
                                Microsoft.Office.Interop.Outlook.Application gOutlookApp = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(outlookType);
                                // Log list of the addins before trying anything like connecting to an existing session
                                StringBuilder builder = new StringBuilder();
                                if (OutlookHelper.GetListOfAddOns(ref builder, gOutlookApp))
                                {
                                    ClientAppLogging.Log(builder.ToString(), TraceEventType.Verbose);
                                }
                                // Assigning MAPIOBJECT makes the Redemption session use Outlook's
                                // current MAPI session without a logon. If that session belongs to
                                // another profile, a fresh, unattached session replaces it so the
                                // code below signs in normally.
                                sourceSession.MAPIOBJECT = gOutlookApp.Session.MAPIOBJECT;
                                if (sourceSession.ProfileName != sourceProfileName)
                                {
                                    ClientAppLogging.Log(string.Format("Existing session for pre-check is with profile '{0}' - which is not the source profile '{1}'", sourceSession.ProfileName, sourceProfileName), TraceEventType.Verbose);
                                    sourceSession = Redemption.RedemptionLoader.new_RDOSession();
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure here falls back to a fresh session, the same outcome
                                // as a profile mismatch, so the source is then signed in to
                                // explicitly.
                                ClientAppLogging.Log(string.Format("Attempt to use existing session for pre-check failed for profile '{0}'", sourceProfileName), ex, TraceEventType.Error, 7575757);
                                sourceSession = Redemption.RedemptionLoader.new_RDOSession();
                            }
                        }
                        // A non-null MAPIOBJECT is taken to mean the borrowed Outlook session was
                        // kept. In that case no Logon runs and didLogon stays false.
                        if (sourceSession.MAPIOBJECT != null)
                        {
                            ClientAppLogging.Log(string.Format("Using existing session for pre-check for profile '{0}'", sourceSession.ProfileName), TraceEventType.Verbose);
                        } else
                        {
                            try
                            {
                                ClientAppLogging.Log(string.Format("Signing in for pre-check to source profile '{0}'", sourceProfileName), TraceEventType.Verbose);
                                // Set before Logon so the setting applies to this sign-in and to
                                // the retry below, which reuses the same session object.
                                sourceSession.MAPITimeoutShort = false;
                                sourceSession.Logon(sourceProfileName);

                                didLogon = true;
                            }
                            catch (Exception logonException)
                            {
                                // The error kind is found by searching the full exception text,
                                // including inner exceptions, for the MAPI error name. Timeout and
                                // call-failed each get exactly one retry after 5 seconds.
                                if (logonException.ToString().Contains("MAPI_E_TIMEOUT"))
                                {
                                    ClientAppLogging.Log(string.Format("Timeout exception while signing in to source profile '{0}' for pre-check.", sourceProfileName), TraceEventType.Error, 2100341);
                                    Thread.Sleep(5000);
                                    try
                                    {
                                        ClientAppLogging.Log(string.Format("Signing in to source profile '{0}' for pre-check after initial timeout.", sourceProfileName), TraceEventType.Error, 2100342);
                                        sourceSession.Logon(sourceProfileName);
                                        didLogon = true;
                                    }
                                    catch (Exception retryLogonException)
                                    {
                                        // A failed retry is recorded with stop and reason but not
                                        // rethrown. The method carries on with a source session
                                        // that never completed a logon, and the later source steps
                                        // report their own failures.
                                        string retryReason = string.Format("Migration pre-check failed due to exception during second attempt to sign into source profile '{0}' Exception: {1}", sourceProfileName, retryLogonException.Message);
                                        ClientAppLogging.Log(retryReason, retryLogonException, TraceEventType.Error, 2100343);
                                        issueReport.AddIssue(retryReason, InterventionLevelEnum.TechInterventionRequired);
                                        stop = true;
                                        reason = retryReason;
                                    }

                                }
                                else if (logonException.ToString().Contains("MAPI_E_CALL_FAILED"))
                                {
                                    ClientAppLogging.Log(string.Format("MAPI_E_CALL_FAILED exception while signing in to source profile '{0}' for pre-check.", sourceProfileName), TraceEventType.Error, 2100341);
                                    Thread.Sleep(5000);
                                    try
                                    {
                                        ClientAppLogging.Log(string.Format("Signing in to source profile '{0}' for pre-check after initial MAPI_E_CALL_FAILED.", sourceProfileName), TraceEventType.Error, 2100342);
                                        sourceSession.Logon(sourceProfileName);
                                        didLogon = true;
                                    }
                                    catch (Exception retryLogonException)
                                    {
                                        string retryReason = string.Format("Migration pre-check failed due to exception during second attempt to sign into source profile '{0}' Exception: {1}", sourceProfileName, retryLogonException.Message);
                                        ClientAppLogging.Log(retryReason, retryLogonException, TraceEventType.Error, 2100343);
                                        issueReport.AddIssue(retryReason, InterventionLevelEnum.TechInterventionRequired);
                                        stop = true;
                                        reason = retryReason;
                                    }

                                }
                                else
                                {
                                    // Any other logon error is rethrown after recording an issue.
                                    // The catch at the end of the inner try then adds a second
                                    // TechInterventionRequired issue, sets stop and reason, and
                                    // skips every remaining check.
                                    ClientAppLogging.Log(string.Format("Error while signing in to source profile '{0}' during pre-check.", sourceProfileName), logonException, TraceEventType.Error, 2000344);
                                    issueReport.AddIssue(string.Format("Migration pre-check failed due to exception while signing in to source profile '{0}'. Exception: {1}", sourceProfileName, logonException.Message), InterventionLevelEnum.TechInterventionRequired);
                                    throw new Exception("Encountered an error signing in source profile during pre-check.", logonException);
                                }
                            }
                        }
                        ClientAppLogging.Log("Pre-check 5", TraceEventType.Verbose);
                        try
                        {
                            // The default store is checked first. Only when it is null are the
                            // accounts used; the last two branches only log whether having no
                            // default store fits the storeToMigrate value.
                            RDOStore sourceDefaultStore = sourceSession.Stores.DefaultStore;
                            if (sourceDefaultStore != null)
                            {
                                didLogonExchange = IsExchangeStore(sourceDefaultStore);
                                ClientAppLogging.Log(string.Format("Pre-check: Source default store {0} Exchange store", didLogonExchange ? "is" : "is not"), TraceEventType.Warning);
                                // Released right after its kind is read; the store enumeration
                                // below fetches its own references.
                                SafeReleaseComObject(sourceDefaultStore);
                            }
                            else if (sourceSession.Accounts != null)
                            {
                                didLogonExchange = HasExchangeAccount(sourceSession);
                                ClientAppLogging.Log(string.Format("Pre-check: Source {0} exchange account", didLogonExchange ? "has" : "does not have"), TraceEventType.Warning);
                            }
                            else if(string.IsNullOrEmpty(storeToMigrate) || storeToMigrate == "N/A")
                            {
                                ClientAppLogging.Log("Pre-check: No default store on profile is consistent with no source store", TraceEventType.Warning);
                            } else
                            {
                                ClientAppLogging.Log(String.Format("Pre-check: No default store on profile is not consistent with source store = '{0}'", storeToMigrate), TraceEventType.Warning);
                            }
                        }
                        catch (Exception defaultStoreLoggingException)
                        {
                            // A failure while checking the default store blocks only when a store
                            // to migrate was named. With an empty or "N/A" storeToMigrate there is
                            // nothing to migrate, so only a warning is logged.
                            if (string.IsNullOrEmpty(storeToMigrate))
                            {
                                ClientAppLogging.Log("Pre-check exception attempting to check default store on profile when Source Store is empty", TraceEventType.Warning);
                            }
                            else if (storeToMigrate == "N/A")
                            {
                                ClientAppLogging.Log("Pre-check exception attempting to check default store on profile when Source Store is N/A", TraceEventType.Warning);
                            } else
                            {
                                string refReason = string.Format("Migration pre-check failed due to exception while checking for default store in source profile. '{0}' : {1}", sourceProfileName, defaultStoreLoggingException.Message);
                                issueReport.AddIssue(refReason, InterventionLevelEnum.TechInterventionRequired);
                                ClientAppLogging.Log(refReason, defaultStoreLoggingException, TraceEventType.Error, 2100381);
                                stop = true;
                                reason = refReason;
                            }
                        }
                    }
                    // Failures to sign in to the destination never set stop. They add
                    // ConfigRequired issues, and the later destination steps run and report
                    // through their own handlers.
                    try
                    {
                        ClientAppLogging.Log(string.Format("Signing in to new profile during pre-check of profile '{0}'.", config.DestinationProfile), TraceEventType.Verbose);
                        destSession.MAPITimeoutShort = false;
                        destSession.Logon(config.DestinationProfile);
                    }
                    catch (Exception destlogonException)
                    {
                        // Same retry pattern as the source: one retry after 5 seconds, for timeout
                        // and call-failed only. Both issue texts carry the first exception's
                        // message.
                        if (destlogonException.ToString().Contains("MAPI_E_TIMEOUT"))
                        {
                            ClientAppLogging.Log("Timeout exception while signing in to new Outlook profile during pre-check.", TraceEventType.Error, 2100345);
                            Thread.Sleep(5000);
                            try
                            {
                                ClientAppLogging.Log("Signing in to new profile after initial timeout during pre-check.", TraceEventType.Error, 2100346);
                                destSession.Logon(config.DestinationProfile);
                            }
                            catch (Exception destRetryLogonException)
                            {
                                ClientAppLogging.Log("Error while signing into new Outlook profile during pre-check.", destRetryLogonException, TraceEventType.Error, 2100347);
                                issueReport.AddIssue("Migration pre-check failed due to exception while signing into new profile. " + destlogonException.Message, InterventionLevelEnum.ConfigRequired);
                            }
                        }
                        else if (destlogonException.ToString().Contains("MAPI_E_CALL_FAILED"))
                        {
                            ClientAppLogging.Log("MAPI_E_CALL_FAILED exception while signing in to new Outlook profile during pre-check.", TraceEventType.Error, 2100345);
                            Thread.Sleep(5000);
                            try
                            {
                                ClientAppLogging.Log("Signing in to new profile after initial MAPI_E_CALL_FAILED during pre-check.", TraceEventType.Error, 2100346);
                                destSession.Logon(config.DestinationProfile);
                            }
                            catch (Exception destRetryLogonException)
                            {
                                ClientAppLogging.Log("Error while signing into new Outlook profile during pre-check.", destRetryLogonException, TraceEventType.Error, 2100347);
                                issueReport.AddIssue("Migration pre-check failed due to exception while signing into new profile. " + destlogonException.Message, InterventionLevelEnum.ConfigRequired);
                            }
                        }
                        else
                        {
                            // Any other destination error gets no retry and, unlike the source, is
                            // not rethrown. Only a ConfigRequired issue is added and the check
                            // continues.
                            ClientAppLogging.Log("Error while signing in to new Outlook profile during pre-check.", destlogonException, TraceEventType.Error, 2100348);
                            issueReport.AddIssue("pre-check failed due to exception while signing in to new profile" + destlogonException.Message, InterventionLevelEnum.ConfigRequired);
                        }
                    }

                    // Both values are reset here to their initial state before the store search.
                    // With no source profile, foundMigrateFrom stays null, and that takes the "no
                    // store to migrate" branch further down.
                    foundMigrateFrom = null;
                    migrateFromDataFile = true;
                    if (isSourceProfileEmpty)
                    {
                        // found nothing to migrate so migrateFromDataFile is true
                    }
                    else
                    {
                        string sourceProfileNameFromSession = SafeGetSessionProfileName(sourceSession);
                        ClientAppLogging.Log(string.Format("Pre-checking default store for {0}.", sourceProfileNameFromSession), TraceEventType.Verbose);
                        bool exchangeStoreFound = false;
                        try
                        {
                            RDOStores sessionStores = sourceSession.Stores;
                            // Redemption store collections are 1-based, so s runs from 1 to Count
                            // inclusive. Example: with 3 stores, Item(1), Item(2) and Item(3) are
                            // visited.
                            if (sessionStores.Count > 0)
                            {
                                ClientAppLogging.Log(string.Concat("List stores on existing profile: ", sourceProfileNameFromSession, " (", sessionStores.Count, ")"), TraceEventType.Verbose);
                                for (int s = 1; s <= sessionStores.Count; s++)
                                {
                                    try
                                    {
                                        RDOStore store = sessionStores.Item(s);
                                        TxStoreKind storeKind = TxStoreKind.skUnknown;
                                        string storeName = SafeGetStoreNameAndKind(store, ref storeKind);
                                        ClientAppLogging.Log(string.Format("Store[{0}] '{1}' is of type :{2}", s, storeName, storeKind.ToString()), TraceEventType.Verbose);
                                        // The order of the checks matters. A store that is primary
                                        // Exchange, EAS, IMAP or delegate is never compared with
                                        // storeToMigrate, so it cannot become foundMigrateFrom
                                        // even if its name matches.
                                        if (storeKind == TxStoreKind.skPrimaryExchangeMailbox)
                                        {
                                            exchangeStoreFound = true;
                                        } else if (storeKind == TxStoreKind.skEAS)
                                        {
                                            exchangeStoreFound = true;
                                        } else if (IsIMAPStore(store))
                                        {
                                            migrateFromDataFile = true;
                                        } else if (storeKind == TxStoreKind.skDelegateExchangeMailbox)
                                        {
                                            exchangeStoreFound = true;
                                        } else if (storeName == storeToMigrate)
                                        {
                                            // The matching store skips the release below through
                                            // continue, and the reference stays alive for the
                                            // later steps. Every other store is released at the
                                            // end of its iteration.
                                            foundMigrateFrom = store;
                                            continue;
                                        }
                                        SafeReleaseComObject(store);
                                    }
                                    catch (Exception storeEnumerationException)
                                    {
                                        ClientAppLogging.Log(string.Format("Exception finding the correct store to migrate during pre-check. Continuing to the next store {0}", s), storeEnumerationException, TraceEventType.Error, 2100351);
                                        issueReport.AddIssue("Migration pre-check encountered an error one of the stores in the selected profile. " + storeEnumerationException.ToString(), InterventionLevelEnum.ConfigRequired);
                                        // The first store that throws ends the whole enumeration
                                        // through break. Stores after it are not examined, so a
                                        // matching store further on leaves foundMigrateFrom null.
                                        break;
                                    }
                                }
                            } else
                            {
                                ClientAppLogging.Log(string.Concat("Existing profile has no stores. ", sourceProfileNameFromSession), TraceEventType.Verbose);
                            }
                        }
                        catch (Exception storesLoggingException)
                        {
                            ClientAppLogging.Log(string.Format("Error logging the existing profile stores on profile '{0}' during pre-check", sourceProfileNameFromSession), storesLoggingException, TraceEventType.Error, 2100361);
                            issueReport.AddIssue(String.Format("Error logging the existing profile stores on profile '{0}' during pre-check", sourceProfileNameFromSession), InterventionLevelEnum.ConfigRequired);
                        }
                        if (foundMigrateFrom == null && !exchangeStoreFound && !migrateFromDataFile && !string.IsNullOrEmpty(storeToMigrate))
                        {
                            string refReason = string.Format("Precheck found no store to migrate and no Exchange or IMAP store with the selected name: '{0}'", storeToMigrate);
                            ClientAppLogging.Log(refReason, TraceEventType.Error, 2100352);
                            issueReport.AddIssue(refReason, InterventionLevelEnum.NotApplicable);
                        }

                        try
                        {
                            // Accounts are listed only for the log. A failure on one account, or
                            // on the whole collection, adds a ConfigRequired issue but does not
                            // set stop.
                            RDOAccounts accounts = sourceSession.Accounts;
                            if (accounts != null)
                            {
                                ClientAppLogging.Log(string.Concat("List all accounts on existing profile: ", sourceProfileNameFromSession, " (", accounts.Count, ")"), TraceEventType.Verbose);
                                foreach (RDOAccount account in accounts)
                                {
                                    try
                                    {
                                        LogAccountInformation(account, TraceEventType.Verbose);
                                    }
                                    catch (Exception accountLoggingException)
                                    {
                                        ClientAppLogging.Log(string.Format("Error logging the existing profile account item '{0}' during pre-check", account.Name), accountLoggingException, TraceEventType.Error, 2100361);
                                        issueReport.AddIssue(string.Format("Error logging the existing profile account item '{0}' during pre-check", account.Name), InterventionLevelEnum.ConfigRequired);
                                    }
                                }
                            }
                            else
                            {
                                ClientAppLogging.Log(string.Concat("Existing profile has no accounts. ", sourceProfileNameFromSession), TraceEventType.Verbose);
                            }
                        }
                        catch (Exception accountsLoggingException)
                        {
                            ClientAppLogging.Log(string.Format("Error logging the existing profile accounts on profile '{0}' during pre-check", sourceProfileNameFromSession), accountsLoggingException, TraceEventType.Error, 2100361);
                            issueReport.AddIssue(String.Format("Error logging the existing profile accounts on profile '{0}' during pre-check", sourceProfileNameFromSession), InterventionLevelEnum.ConfigRequired);
                        }
                    }
                    // The as cast yields null when the destination default store is not an
                    // Exchange mailbox. That disables the destination scan, the cache-mode report
                    // and the cache-mode switch used during the shared mailbox test.
                    migrateToExchange = SafeGetDefaultStore(destSession.Stores) as RDOExchangeMailboxStore;
                    // The destination is scanned only when the settings ask for it. An exception
                    // during the scan blocks the migration, while an error reading the store name
                    // is only recorded.
                    if (preCheckData.MigrationSettings.ConfigurationSettings.CheckDestinationDuringPreCheck && migrateToExchange != null)
                    {
                        try
                        {
                            ClientAppLogging.Log(string.Format("Pre-check migration destination '{0}'", migrateToExchange.Name), TraceEventType.Information);
                        }
                        catch (Exception migrateToNameLoggingException)
                        {
                            ClientAppLogging.Log("Error accessing MigrateToExchange.Name during pre-check.", migrateToNameLoggingException, TraceEventType.Error, 2100386);
                            issueReport.AddIssue(String.Format("Error accessing MigrateToExchange.Name during pre-check"), InterventionLevelEnum.ConfigRequired);
                        }
                        try
                        {
                            RDOStore migrateToStore = migrateToExchange as RDOStore;
                            ScanDestinationMailbox(config, migrateToStore.IPMRootFolder, stats, false);
                        }
                        catch (Exception ex)
                        {
                            string refReason3 = "Exception scanning destination mailbox during pre-check";
                            ClientAppLogging.Log(refReason3, ex, TraceEventType.Error, 2100403);
                            issueReport.AddIssue(refReason3, InterventionLevelEnum.NotApplicable);
                            stop = true;
                            reason = refReason3;
                        }
                    }

                    if (migrateToExchange != null)
                    {
                        // Null means the cache mode of the destination could not be read, and that
                        // is treated as blocking. A known value is only logged next to the mode
                        // the settings will apply.
                        bool? destCachedModeIsOn = SafeGetIsCached(migrateToExchange);
                        if (!destCachedModeIsOn.HasValue)
                        {
                            string refReason = string.Format("Profile '{0}' CacheMode cannot be determined.", destProfileName);
                            ClientAppLogging.Log(refReason, TraceEventType.Warning);
                            issueReport.AddIssue(refReason, InterventionLevelEnum.NotApplicable);
                            stop = true;
                            reason = refReason;
                        }
                        else
                        {
                            ClientAppLogging.Log(
                                String.Format("Profile '{0}' CacheMode is currently: {1}, but will be reconfigured to be: {2}",
                                destProfileName,
                                LoggingHelper.NullableValueString(destCachedModeIsOn),
                                configCacheModeOff ? "On" : "Off")
                                , TraceEventType.Verbose);
                        }
                    }
                    // With no matching data-file store, the source is expected to be an Exchange
                    // mailbox. If it is, only reading its default store is tried, and stop is set
                    // only if that throws. If it is not, a ConfigRequired issue is added without
                    // stop.
                    if (foundMigrateFrom == null)
                    {
                        ClientAppLogging.Log("Pre-check found there is no store to migrate. It is probably an Exchange mailbox.", TraceEventType.Information);
                        // The whole try/catch is the single statement under this if, and the else
                        // below pairs with the if. Adding braces or lines here must keep that
                        // pairing.
                        if (didLogonExchange) try
                            {
                                RDOExchangeMailboxStore migrateFromExchange = sourceSession.Stores.DefaultStore as RDOExchangeMailboxStore;
                            }
                            catch (Exception migrateFromxception)
                            {
                                string refReason = "Exception caught getting MigrateFromExchange store during pre-check";
                                ClientAppLogging.Log(refReason, migrateFromxception, TraceEventType.Error, 2100383);
                                issueReport.AddIssue(refReason, InterventionLevelEnum.TechInterventionRequired);
                                stop = true;
                                reason = refReason;
                            }
                        else
                        {
                            issueReport.AddIssue(String.Format("Pre-check found there is no store to migrate and the source is not Exchange"), InterventionLevelEnum.ConfigRequired);
                        }
                    }
                    else
                    {
                        try
                        {
                            // The outer try covers reading the store name. The inner try around
                            // the size and folder listing discards any exception without logging,
                            // so those figures never set stop.
                            ClientAppLogging.Log("Pre-check migration source \"" + foundMigrateFrom.Name + "\"", TraceEventType.Information);

                            try
                            {
                                double migrateFromMailSize = CalculateFolderSize(foundMigrateFrom.IPMRootFolder, false);
                                StringBuilder folderList = TopLevelFolders(foundMigrateFrom.IPMRootFolder);
                                string message3 = string.Format("Migration store '{0}' has {1} bytes in IPMRootFolder with folders: {2}", foundMigrateFrom.Name, migrateFromMailSize, folderList.ToString());
                                ClientAppLogging.Log(message3, TraceEventType.Information);
                                profileList.AppendLine(message3);

                                // Putting "_checkroot" in the destination profile name adds a
                                // second size report over the whole RootFolder as well as
                                // IPMRootFolder. Example: a profile named "Mig_checkroot" logs
                                // both totals.
                                bool checkRootFolder = config.DestinationProfile.Contains("_checkroot");
                                if (checkRootFolder)
                                {
                                    double migrateFromRootMailSize = CalculateFolderSize(foundMigrateFrom.RootFolder, false);
                                    StringBuilder migrateFromRootFolderList = TopLevelFolders(foundMigrateFrom.RootFolder);
                                    string message4 = string.Format("Migration store '{0}' has {1} bytes in RootFolder with folders: {2}", foundMigrateFrom.Name, migrateFromRootMailSize, migrateFromRootFolderList.ToString());
                                    ClientAppLogging.Log(message4, TraceEventType.Information);
                                    profileList.AppendLine(message4);
                                }
                            }
                            catch (Exception)
                            {

                            }

                        }
                        catch (Exception storeForNameLoggingException)
                        {
                            string refReason = "Error accessing MigrateFrom.Name during pre-check.";
                            ClientAppLogging.Log(refReason, storeForNameLoggingException, TraceEventType.Error, 2100385);
                            issueReport.AddIssue(refReason, InterventionLevelEnum.NotApplicable);
                            stop = true;
                            reason = refReason;
                        }

                        ////
                        // Find the INBOX folder, the sent folder, etc.
                        ////

                        try
                        {
                            // Run on the source session. A failure is recorded as NotApplicable
                            // and does not set stop.
                            FindSpecialFolders(sourceSession);
                        }
                        catch (Exception specialFolderException)
                        {
                            ClientAppLogging.Log("Error finding special folders during pre-check.", specialFolderException, TraceEventType.Error, 2100389);
                            issueReport.AddIssue(String.Format("Error finding special folders during pre-check"), InterventionLevelEnum.NotApplicable);
                        }

                        ////
                        // Scan the imported mail and create a list of calendar items, folders and accumulate the total size of the isolated migration
                        ////
                        try
                        {
                            // The returned total is only logged here. The scan's counts accumulate
                            // in stats, which the destination scan may already have filled.
                            double amigratedTotalSize = ScanSourceMailbox(config, foundMigrateFrom.IPMRootFolder, stats);
                            ClientAppLogging.Log(string.Format("Scan of source mailbox returned size {0}", amigratedTotalSize), TraceEventType.Verbose);
                        }
                        catch (Exception ex)
                        {
                            string refReason3 = "Exception scanning source mailbox during pre-check";
                            ClientAppLogging.Log(refReason3, ex, TraceEventType.Error, 2100402);
                            issueReport.AddIssue(refReason3, InterventionLevelEnum.NotApplicable);
                            stop = true;
                            reason = refReason3;
                        }

                        // The copy test creates a folder with a GUID-based name under the
                        // destination Deleted Items and copies one source mail item into it. This
                        // shows that items can cross from the source store into the destination.
                        // The GUID keeps each run's folder distinct.
                        bool isCopyTestSuccess = false;
                        string copyTestFolderName = "Test_" + Guid.NewGuid().ToString();
                        try
                        {

                            RDOStore migrateToStore = migrateToExchange as RDOStore;
                            try
                            {
                                // The test folder's parent is the Deleted Items folder of the
                                // destination session. If it is not found, the failure blocks the
                                // migration.
                                RDOFolder folderCopyTest = GetDeletedItemsFolder(destSession);
                                if (folderCopyTest == null)
                                {
                                    string refReason = String.Format("Pre-check: DeletedItemsFolder not found in destination.");
                                    ClientAppLogging.Log(refReason, TraceEventType.Warning);
                                    issueReport.AddIssue(refReason, InterventionLevelEnum.ConfigRequired);
                                    stop = true;
                                    reason = refReason;
                                }
                                else
                                {
                                    RDOFolders deletedItemsFolders = null;
                                    try
                                    {
                                        // Reading Folders on its own separates a thrown exception
                                        // from a null result. Both cases set stop, but they log
                                        // different messages.
                                        deletedItemsFolders = folderCopyTest.Folders;
                                    }
                                    catch (Exception deletedItemsFolderException)
                                    {
                                        string refReason = String.Format("Pre-check: DeletedItemsFolder.Folders threw an exception.");
                                        ClientAppLogging.Log(refReason, deletedItemsFolderException, TraceEventType.Error, 1321231);
                                        issueReport.AddIssue(refReason, InterventionLevelEnum.TechInterventionRequired);
                                        stop = true;
                                        reason = refReason;
                                    }
                                    if (deletedItemsFolders == null)
                                    {
                                        string refReason = String.Format("Pre-check: DeletedItemsFolder.Folders is null in destination.");
                                        ClientAppLogging.Log(refReason, TraceEventType.Warning);
                                        issueReport.AddIssue(refReason, InterventionLevelEnum.TechInterventionRequired);
                                        stop = true;
                                        reason = refReason;
                                    }
                                    else
                                    {
                                        RDOFolder newTempCopyTestFolder = null;
                                        try
                                        {
                                            newTempCopyTestFolder = folderCopyTest.Folders.Add(copyTestFolderName);
                                        }
                                        catch (Exception copyTestFolderException)
                                        {
                                            string refReason = String.Format("Exception: Pre-check temp folder: {0} could not be created on profile {1}", copyTestFolderName, destProfileName);
                                            ClientAppLogging.Log(refReason, copyTestFolderException, TraceEventType.Error, 2100411);
                                            issueReport.AddIssue(refReason, InterventionLevelEnum.TechInterventionRequired);
                                            stop = true;
                                            reason = refReason;
                                        }
                                        // Null after Add covers both the exception above and an
                                        // Add that returned nothing. Either way, the copy step is
                                        // skipped and stop is set.
                                        if (newTempCopyTestFolder == null)
                                        {
                                            string refReason = String.Format("Pre-check: New test folder: {0} was not created on profile {1}.", copyTestFolderName, destProfileName);
                                            ClientAppLogging.Log(refReason, TraceEventType.Error, 2100410);
                                            issueReport.AddIssue(refReason, InterventionLevelEnum.TechInterventionRequired);
                                            stop = true;
                                            reason = refReason;
                                        }
                                        else
                                        {
                                            // The folder is left in Deleted Items after the check,
                                            // and this description marks it for the user. The COM
                                            // reference is released below either way.
                                            newTempCopyTestFolder.Description = "Outlook Assistant test folder which was created for pre-testing migration. This folder may be deleted.";
                                            try
                                            {
                                                ClientAppLogging.Log(string.Format("Pre-check: New test folder: {0} was created.", copyTestFolderName), TraceEventType.Verbose);
                                                RDOFolders migrateFromRootFolders = foundMigrateFrom.IPMRootFolder.Folders;
                                                foreach (RDOFolder srcRootSubFolder in migrateFromRootFolders)
                                                {
                                                    // Only top-level folders of the source IPMRootFolder
                                                    // whose lowercased default message class is
                                                    // "ipm.imap" or "ipm.note" and that hold items
                                                    // qualify. The first item of the first such folder
                                                    // is copied. If no folder qualifies,
                                                    // isCopyTestSuccess stays false and no issue or stop
                                                    // is recorded.
                                                    string contentType = srcRootSubFolder.DefaultMessageClass.ToLowerInvariant();
                                                    if ((contentType == "ipm.imap" || contentType == "ipm.note") && srcRootSubFolder.Items.Count > 0)
                                                    {
                                                        // Move EMail objects to test
                                                        RDOMail item = srcRootSubFolder.Items.GetFirst();
                                                        if (item != null)
                                                        {
                                                            List<string> ids = new List<string>();
                                                            ids.Add(item.EntryID);
                                                            // CopyMultiple takes an array of EntryIDs; exactly
                                                            // one ID is passed, so one item is copied into the
                                                            // test folder.
                                                            srcRootSubFolder.Items.CopyMultiple(ids.ToArray<string>(), newTempCopyTestFolder);
                                                            isCopyTestSuccess = true;
                                                            // Released here because the break skips the release
                                                            // at the bottom of the loop.
                                                            SafeReleaseComObject(srcRootSubFolder);
                                                            break;
                                                        }
                                                    }
                                                    SafeReleaseComObject(srcRootSubFolder);
                                                }
                                            }
                                            catch (Exception copyOrMoveToRootFolderException)
                                            {
                                                string refReason = "Exception copying an item from the source to the destination during pre-check";
                                                ClientAppLogging.Log(refReason, copyOrMoveToRootFolderException, TraceEventType.Error, 2100409);
                                            issueReport.AddIssue(refReason, InterventionLevelEnum.NotApplicable);
                                            stop = true;
                                            reason = refReason;
                                        }
                                        // Released once the copy attempt has finished, whether the
                                        // copy succeeded or threw.
                                        SafeReleaseComObject(newTempCopyTestFolder);
                                    }
                                    }
                                }
                            }
                            catch (Exception copyTestCreateFolderStructureException)
                            {
                                string refReason = String.Format("Exception: Failed to create and add items to a temp folder {0}.", copyTestFolderName);
                                ClientAppLogging.Log(refReason, copyTestCreateFolderStructureException, TraceEventType.Error, 2100411);
                                issueReport.AddIssue(refReason, InterventionLevelEnum.TechInterventionRequired);
                                stop = true;
                                reason = refReason;
                            }
                        }
                        catch (Exception prepCopyTestException)
                        {
                            string refReason = "Exception prepping for copy test in pre-check";
                            ClientAppLogging.Log(refReason, prepCopyTestException, TraceEventType.Error, 2100412);
                            issueReport.AddIssue(refReason, InterventionLevelEnum.TechInterventionRequired);
                            stop = true;
                            reason = refReason;
                        }
                        // When no item was copied, the log shows whatever reason holds at this
                        // point, which may come from an earlier step or be the caller's original
                        // value.
                        ClientAppLogging.Log(string.Format("Completed precheck of the main data file. {0}", isCopyTestSuccess ? "An item was successfully copied" : reason), TraceEventType.Verbose);
                    }
                    // Attaching additional stores is tried only when there is a source session
                    // with more than one store. The first store is taken to be the one already
                    // handled.
                    if (sourceSession != null && sourceSession.Stores.Count > 1)
                    {
                        bool disableAndLogonAfter = false;
                        if (stop)
                        {
                            ClientAppLogging.Log("Pre-check: Do not test attaching additional data files.", TraceEventType.Verbose);
                        }
                        else
                        {
                            // Across delegate mailboxes and PSTs, at most one store is actually
                            // attached. Later delegate stores are still looked up in the GAL, but
                            // they are not attached.
                            bool attachedOneStoreAlready = false;
                            for (int s = 1; s <= sourceSession.Stores.Count; s++)
                            {
                                // Starts as the index text, so the catch below can name the store
                                // even if fetching it or reading its name throws.
                                string storeName = s.ToString();
                                try
                                {
                                    RDOStore nextStore = sourceSession.Stores[s];
                                    storeName = SafeGetStoreName(nextStore);
                                    // Skipped stores are: those named ExceptionInStore, the store
                                    // already chosen for migration (compared case-insensitively),
                                    // and IMAP, MAPI and Exchange stores. Remaining delegate
                                    // stores get the shared mailbox test, PST stores the attach
                                    // test, and all others are only released.
                                    bool isSkippedStore = storeName == ExceptionInStore
                                        || (foundMigrateFrom != null && storeName.ToLower() == SafeGetStoreName(foundMigrateFrom).ToLower())
                                        || IsIMAPStore(nextStore)
                                        || IsMAPIStore(nextStore)
                                        || IsExchangeStore(nextStore);
                                    if (!isSkippedStore && IsDelegateStore(nextStore))
                                    {
                                        // Before a shared mailbox is attached, destination cached
                                        // mode is switched off when it is on or unknown. The
                                        // change takes effect only through Logoff, a 1-second
                                        // pause and Logon. disableAndLogonAfter is set only when
                                        // cached mode was known to be on, so an unknown mode is
                                        // not restored later.
                                        if (preCheckData.MigrationSettings.ConfigurationSettings.CheckSharedFoldersDuringPrecheck)
                                        {
                                            // Attempt to eliminate exceptions while attaching shared mailboxes after the default is Exchange
                                            // Get out of cache mode
                                            try
                                            {
                                                bool? destHasCacheModeOn = SafeGetIsCached(migrateToExchange);
                                                if (migrateToExchange != null && (!destHasCacheModeOn.HasValue || destHasCacheModeOn.Value))
                                                {
                                                    disableAndLogonAfter = destHasCacheModeOn.HasValue && destHasCacheModeOn.Value;
                                                    ClientAppLogging.Log("About to turn caching mode off for destination store during pre-check.", TraceEventType.Verbose);
                                                    if (SafeSetIsCached(migrateToExchange, false))
                                                    {
                                                        destSession.Logoff();
                                                        Thread.Sleep(1000);
                                                        ClientAppLogging.Log("Destination store switched to uncached mode during Exchange to Exchange migration pre-check.", TraceEventType.Verbose);
                                                        destSession.Logon(config.DestinationProfile);
                                                        ClientAppLogging.Log("Destination store logged on in uncached mode during Exchange to Exchange migration pre-check.", TraceEventType.Verbose);
                                                    }
                                                }
                                            }
                                            catch (Exception cacheEx)
                                            {
                                                // The failure may have come after Logoff, so Logon
                                                // is tried again to leave the destination session
                                                // usable. A failed retry is only logged.
                                                ClientAppLogging.Log("Exception while turning off caching mode during pre-check", cacheEx, TraceEventType.Error, 2100371);
                                                issueReport.AddIssue(String.Format("Exception while turning off caching mode during pre-check"), InterventionLevelEnum.NotApplicable);
                                                try
                                                {
                                                    destSession.Logon(config.DestinationProfile);
                                                    ClientAppLogging.Log("Re-logon during Exchange to Exchange migration pre-check.", TraceEventType.Verbose);
                                                }
                                                catch (Exception destlogonException)
                                                {
                                                    ClientAppLogging.Log("Exception while re-logging on during pre-check", destlogonException, TraceEventType.Error, 2100372);
                                                }
                                            }
                                            ////
                                            // Try to attach a shared mailbox
                                            ////
                                            string sharedMailboxName = storeName;
                                            ClientAppLogging.Log(string.Format("Pre-check - attempt to attach Shared Mailbox (Delegate) Exchange store: \"{0}\"", sharedMailboxName), TraceEventType.Information);
                                            try
                                            {
                                                bool sharedMailboxFoundInGAL = false;
                                                // The store name is resolved against the destination
                                                // GAL. The entries are walked with GetFirst/GetNext
                                                // until one matches the name exactly
                                                // (case-sensitive). Without a match, an entry goes
                                                // to the separate shared-mailbox report and stop is
                                                // not set.
                                                RDOAddressList gal = destSession.AddressBook.GAL;
                                                RDOAddressEntries gralist = SafeResolveNameExInGAL(gal, sharedMailboxName);
                                                if (gralist != null)
                                                {
                                                    int gralistcount = gralist.Count;
                                                    RDOAddressEntry sharedMailboxRDOAddressEntry = gralist.GetFirst();
                                                    while (sharedMailboxRDOAddressEntry != null)
                                                    {
                                                        if (sharedMailboxRDOAddressEntry.Name == sharedMailboxName)
                                                        {
                                                            sharedMailboxFoundInGAL = true;
                                                            if (!attachedOneStoreAlready)
                                                            {
                                                                attachedOneStoreAlready = true;
                                                                string sharedMailboxAddress = sharedMailboxRDOAddressEntry.SMTPAddress;
                                                                // Attached to the destination by SMTP address, then
                                                                // removed again. The removal relies on the new store
                                                                // being last in the collection, and the count check
                                                                // keeps the only store from ever being removed.
                                                                RDOStore AttachedSharedMailboxStore = destSession.Stores.AddDelegateExchangeMailBoxStore(sharedMailboxAddress);
                                                                if (AttachedSharedMailboxStore != null)
                                                                {
                                                                    ClientAppLogging.Log(string.Format("Pre-check: successfully attached shared mailbox with address '{0}'", sharedMailboxAddress), TraceEventType.Information);

                                                                    ////
                                                                    // Remove the delegate store
                                                                    ////
                                                                    int sessionStoreCount = destSession.Stores.Count;
                                                                    if (sessionStoreCount > 1)
                                                                    {
                                                                        destSession.Stores[sessionStoreCount].Remove();
                                                                        ClientAppLogging.Log(string.Format("Pre-check: successfully removed shared mailbox with address '{0}'", sharedMailboxAddress), TraceEventType.Information);
                                                                    }
                                                                    SafeReleaseComObject(AttachedSharedMailboxStore);
                                                                } else
                                                                {
                                                                    ClientAppLogging.Log(string.Format("Pre-check: failed to attach shared mailbox with address '{0}'", sharedMailboxAddress), TraceEventType.Information);
                                                                    issueReport.AddIssue(String.Format("Pre-check: failed to attach shared mailbox with address '{0}'", sharedMailboxAddress), InterventionLevelEnum.NotApplicable);
                                                                }
                                                            }
                                                            // The loop stops at the first exact match whether or
                                                            // not an attach was tried, so later entries with the
                                                            // same name are not examined.
                                                            break;
                                                        }
                                                        sharedMailboxRDOAddressEntry = gralist.GetNext();
                                                    }
                                                }
                                                if (!sharedMailboxFoundInGAL)
                                                {
                                                    ClientAppLogging.Log(string.Format("Could not find shared mailbox '{0}' in GAL during pre-check", sharedMailboxName), TraceEventType.Warning);
                                                    sharedIssueReport.AddIssue(string.Format("Pre-check: shared mailbox named '{0}' is not present in new O365 account", sharedMailboxName), InterventionLevelEnum.NotApplicable);
                                                }
                                            }
                                            catch (Exception sharedMailboxGALexception)
                                            {
                                                ClientAppLogging.Log(string.Format("Exception when attempting to attach shared mailbox '{0}' during pre-check", sharedMailboxName), sharedMailboxGALexception, TraceEventType.Error, 2100395);
                                                issueReport.AddIssue(string.Format("Exception when attempting to attach shared mailbox '{0}' during pre-check", sharedMailboxName), InterventionLevelEnum.TechInterventionRequired);
                                            }

                                        }
                                        else
                                        {
                                            ClientAppLogging.Log(string.Format("Skipping check for shared mailbox '{0}' in GAL during pre-check", storeName), TraceEventType.Warning);
                                        }
                                    } else if (!isSkippedStore && IsStorePst(nextStore))
                                    {
                                        // IsStorePst guards this cast. A PST whose path ends in
                                        // ".ost" is only logged, and a PST tied to a POP account
                                        // is not attached.
                                        RDOPstStore nextPst = (RDOPstStore)nextStore;
                                        string storePath = nextPst.PstPath;
                                        if (storePath.ToLower().EndsWith(".ost"))
                                        {
                                            LogStoreIssue(nextStore, "Store incongruity. It is a PST, but the path is " + storePath, TraceEventType.Verbose);
                                        } else if (IsStoreAssociatedWithPOPAccount(sourceSession, nextStore.EntryID))
                                        {
                                            ClientAppLogging.Log(string.Format("PST store: \"{0}\" will not be attached because it is associated with a POP connection.", SafeGetStoreName(nextStore)), TraceEventType.Information);
                                        } else
                                        {
                                            if (!attachedOneStoreAlready)
                                            {
                                                LogStoreIssue(nextStore, "Attaching PST during precheck: ", TraceEventType.Verbose);
                                                attachedOneStoreAlready = true;
                                                // Only the first eligible PST is attached, and only
                                                // when no delegate store was attached before it. It
                                                // is removed at once by the same last-store removal
                                                // used for shared mailboxes.
                                                RDOPstStore newStore = destSession.Stores.AddPSTStore(storePath, (object)1, nextPst.Name);
                                                if (newStore != null)
                                                {
                                                    ClientAppLogging.Log(string.Format("Pre-check: successfully attached store with path '{0}'", storePath), TraceEventType.Information);
                                                    ////
                                                    // Remove the PST
                                                    ////
                                                    int sessionStoreCount = destSession.Stores.Count;
                                                    if (sessionStoreCount > 1)
                                                    {
                                                        destSession.Stores[sessionStoreCount].Remove();
                                                        ClientAppLogging.Log(string.Format("Pre-check: successfully removed attached store with path '{0}'", storePath), TraceEventType.Information);
                                                    }
                                                    SafeReleaseComObject(newStore);
                                                }
                                            }
                                        }
                                    }
                                    // Each examined store is released at the end of its iteration,
                                    // whichever branch it took.
                                    SafeReleaseComObject(nextStore);
                                }
                                catch (Exception attachOtherStoresException)
                                {
                                    // A failure on one store is recorded as NotApplicable without
                                    // stop, and the loop moves on to the next index.
                                    string refReason = string.Format("Exception when attempting to attach store \"{0}\" during pre-check. Refer issue to Engineering.", storeName);
                                    ClientAppLogging.Log(refReason, attachOtherStoresException, TraceEventType.Error, 2100396);
                                    issueReport.AddIssue(refReason, InterventionLevelEnum.NotApplicable);
                                }
                            }
                        }
                        // Cached mode is restored only when it was known to be on before the
                        // switch. No logoff or logon follows, because the finally block logs the
                        // destination off anyway.
                        if (disableAndLogonAfter)
                        {
                            ClientAppLogging.Log("About to turn caching mode back on for destination store during pre-check.", TraceEventType.Verbose);
                            if (SafeSetIsCached(migrateToExchange, true))
                            {
                                ClientAppLogging.Log("Destination store switched back to cached mode during pre-check.", TraceEventType.Verbose);
                            }
                        }
                    } else
                    {
                        ClientAppLogging.Log("Pre-check: no additional stores to be attached", TraceEventType.Verbose);
                    }
                    // The source store kept for migration and the destination default store are
                    // released here. Only the store copy is set to null.
                    if (foundMigrateFrom != null)
                    {
                        SafeReleaseComObject(foundMigrateFrom);
                        foundMigrateFrom = null;
                    }
                    if (migrateToExchange != null)
                    {
                        SafeReleaseComObject(migrateToExchange);
                    }
                }
                catch (Exception ex)
                {
                    // The catch-all for the inner try. When there is an inner exception, the log
                    // carries it and the outer message; the issue text and reason carry the full
                    // exception text. It sets stop like any blocking failure.
                    if (ex.InnerException != null)
                        ClientAppLogging.Log("Exception while attempting to pre-check to new profile. " + ex.Message, ex.InnerException, TraceEventType.Error, 2100398);
                    else
                        ClientAppLogging.Log("Exception while attempting to pre-check new profile.", ex, TraceEventType.Error, 2100399);
                    string refReason2 = string.Format("Exception while attempting to pre-check new profile. Exception: {0}", ex.ToString());
                    issueReport.AddIssue(refReason2, InterventionLevelEnum.TechInterventionRequired);
                    stop = true;
                    reason = refReason2;
                }
                finally
                {
                    // The source is logged off only when this method signed in. A session borrowed
                    // from Outlook is not logged off here. SafeLogOffAndReleaseSession returns the
                    // value stored back into each session variable.
                    if (sourceSession != null && didLogon)
                    {
                        sourceSession = SafeLogOffAndReleaseSession(sourceSession, "PreMigrationChecking (Source)");
                    }
                    if (destSession != null)
                    {
                        // The destination is always released when created, even if every sign-in
                        // to it failed.
                        destSession = SafeLogOffAndReleaseSession(destSession, "PreMigrationChecking (Destination)");
                    }
                    if (needToStopLoop)
                    {
                        // Stopped last, after both sessions are gone, so logoffs still run while
                        // the automation loop runs.
                        StopWindowsAutomationLoop(true);
                    }
                }
            }
            catch (Exception ex100)
            {
                // Reached only when something escapes the inner try/finally, for example an
                // exception during logoff. Unlike the inner catch, it records the issue as
                // NotApplicable.
                string refReason = string.Format("Exception during pre-check {0}", ex100.ToString());
                issueReport.AddIssue(refReason, InterventionLevelEnum.NotApplicable);
                stop = true;
                reason = refReason;
            }
            // Adds a placeholder entry when nothing else was recorded, so the main report is not
            // sent empty.
            if (!issueReport.HasIssues())
            {
                issueReport.AddIssue("No issues in precheck", InterventionLevelEnum.ConfigRequired);
            }
            // The shared-mailbox report is sent before the main report, and only when at least one
            // shared mailbox was missing from the GAL.
            if (sharedIssueReport.HasIssues())
            {
                _clientOperations.SendIssueReport(sharedIssueReport);
            }
            _clientOperations.SendIssueReport(issueReport);
            // True means no step set stop. Issues recorded without stop, such as a failed
            // destination sign-in or a missing copy candidate, still let the method return true.
            return !stop;
        }
        #endregion
    }
}
